/*
 * Uploads a job's forwarded file to a configured HTTP endpoint, with the job's configuration name
 * in the query string and its pattern IDs, page count and key as custom headers. Callers set
 * Logger, Url and the credential and proxy properties before calling Process. Process builds a new
 * WebClient for each job, with Basic credentials for the endpoint and, when a proxy address is
 * set, for the proxy as well. Any upload failure is logged and sets the job to RETRY_LATER rather
 * than escaping as an exception.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Text;
using log4net;

namespace Lantaria.Pod.PreProcessor
{
    class HttpExportAgent : IProcessor
    {
        private ILog logger;
        private string exportUrl;
        private string basicAuthUsername = "";
        private string basicAuthPassword = "";
        private string proxyAddress = "";
        private string proxyUsername = "";
        private string proxyPassword = "";

        public ILog Logger
        {
            set { logger = value; }
        }

        public string Url
        {
            get { return exportUrl; }
            set { exportUrl = value; }
        }

        public string BasicAuthUsername
        {
            get { return basicAuthUsername; }
            set { basicAuthUsername = value; }
        }

        public string BasicAuthPassword
        {
            get { return basicAuthPassword; }
            set { basicAuthPassword = value; }
        }

        public string ProxyAddress
        {
            get { return proxyAddress; }
            set { proxyAddress = value; }
        }

        public string ProxyUsername
        {
            get { return proxyUsername; }
            set { proxyUsername = value; }
        }

        public string ProxyPassword
        {
            get { return proxyPassword; }
            set { proxyPassword = value; }
        }

        public void Process(ProcessingJob job)
        {
            // The Basic credential is registered under this full URL, including the app query, so
            // it is offered for requests under that prefix.
            string requestUrl = Url + "?app=" + job.ConfigName;
            logger.Debug("HttpExportAgent::Process(), uploading file to " + Url);

            WebClient wc = new WebClient();

            CredentialCache credCache = new CredentialCache();
            credCache.Add(new Uri(requestUrl), "Basic", new NetworkCredential(BasicAuthUsername, BasicAuthPassword));
            
            if (proxyAddress != "")
            {
                credCache.Add(new Uri(proxyAddress), "Basic", new NetworkCredential(ProxyUsername, ProxyPassword));
            }
            
            wc.Credentials = credCache;

            // Pattern IDs are joined with '|', so IDs "A1" and "B2" give the header value "A1|B2".
            wc.Headers.Add("x-lantaria-paper-id", string.Join("|", job.PatternIds));
            wc.Headers.Add("x-lantaria-numpages", job.GetStringProperty("NumPages"));
            wc.Headers.Add("x-lantaria-key", job.GetStringProperty("Key"));

            if (proxyAddress != "")
            {
                wc.Proxy = new WebProxy(proxyAddress);
                wc.Proxy.Credentials = new NetworkCredential(ProxyUsername, ProxyPassword);
            }

            try
            {
                // UploadFile posts the file named by the job's FileToForward property and blocks
                // until the server replies.
                byte[] responseData = wc.UploadFile(requestUrl, job.GetStringProperty("FileToForward"));
                // The reply bytes are decoded as ASCII only for the debug log; the content is not
                // otherwise used.
                ASCIIEncoding ascii = new ASCIIEncoding();
                string response = ascii.GetString(responseData);
                logger.Debug("HttpExportAgent::Process(), response to file upload: " + response);
            }
            catch (WebException ex)
            {
                // ProtocolError means the server answered with an error status; any other status
                // means no usable HTTP reply came back, such as a connection failure.
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    HttpWebResponse errorResponse = (HttpWebResponse)ex.Response;
                    logger.Error("HttpExportAgent::Process, protocol error: '" + ex.Message + "'");
                }
                else
                {
                    logger.Error("HttpExportAgent::Process, connection error: '" + ex.Message + "'");
                }

                // Both network branches and the general catch leave the job at RETRY_LATER, so
                // Process does not throw for upload failures.
                job.Status = ProcessingJob.JobStatus.RETRY_LATER;
            }
            catch (Exception e)
            {
                logger.Error("HttpExportAgent::Process, exception: " + e.Message);
                job.Status = ProcessingJob.JobStatus.RETRY_LATER;
            }

        }
    }
}
