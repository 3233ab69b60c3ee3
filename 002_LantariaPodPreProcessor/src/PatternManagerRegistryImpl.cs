/*
 * HTTP client for the pattern registry. It allocates patterns, downloads licences and application
 * packages, lists apps, registers this processor, tests reachability and uploads overlay files,
 * each as a query-string action appended to Url. Every request goes through GetWebRequest or
 * GetWebClient, which load Basic credentials from the Windows credential store under the
 * "PrintProcessor" target and apply the proxy policy chosen by ProxyMode. Url, Logger, ProxyMode
 * and AllocationTimeout must be set before any call, since the methods read them without checks.
 * The most recently constructed instance is exposed through the static Instance, and a static flag
 * limits registration to one success per process.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Security;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Remoting;
using System.Threading;
using log4net;
using log4net.Config;
using System.Security.Cryptography.X509Certificates;
using CredentialManagement;
using System.Web;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// Implementation of IPatternManager that connects to a Pattern Registry over HTTP
	/// </summary>
	class PatternManagerRegistryImpl : IPatternManager
	{
        /// <summary>
        /// DEFAULT keeps the system proxy with the process's default network credentials. NONE
        /// connects directly. CUSTOM uses ProxyAddress, with credentials from the credential store
        /// or from the configured fields.
        /// </summary>
        public enum ProxyModeType
        {
            DEFAULT,
            NONE,
            CUSTOM
        };

		private ILog logger;
		private string patternManagerUrl;

        private string basicAuthUsername;
        private string basicAuthPassword;
        private TempFileService tempFileService;
        private string proxyAddress = string.Empty;
        private string proxyUsername = string.Empty;
        private string proxyPassword = string.Empty;
        private string proxyDomain = string.Empty;
        /// <summary>
        /// Shared across the process; each constructor overwrites it, so Instance refers to the
        /// last instance created unless it is set explicitly.
        /// </summary>
        private static PatternManagerRegistryImpl instance;
        /// <summary>
        /// In seconds; GetWebRequest multiplies it by 1000, so the default of 1200 gives a
        /// 1,200,000 ms (20 minute) timeout per request.
        /// </summary>
        private int allocationTimeout = 1200;
        private ProxyModeType proxyMode;

		public PatternManagerRegistryImpl()
		{
            // ServicePointManager is process-wide, so this protocol choice applies to every HTTP
            // connection the process opens afterwards, not just those of this class.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            instance = this;
		}
        public static PatternManagerRegistryImpl Instance
        {
            get
            {

                return instance;
            }

            set
            {
                instance = value;
            }
        }

        public string Url
        {
            get { return patternManagerUrl; }
            set { patternManagerUrl = value; }
        }

        public ILog Logger
        {
            set { logger = value; }
        }

        [Obsolete("Not used since version 2.6 - please remove from common.xml")]
        public FormInstaller FormInstaller
        {
            // The setter discards its value, so configuration that still sets this property keeps
            // loading.
            set { }
        }

        public TempFileService TmpFileService
        {
            set { tempFileService = value; }
        }

        public ProxyModeType ProxyMode
        {
            get { return proxyMode; }
            set { proxyMode = value; }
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

        public string ProxyDomain
        {
            get { return proxyDomain; }
            set { proxyDomain = value; }
        }

        /// <summary>
        /// There is no getter; the value is read only when a request is created, so a change
        /// affects later requests only.
        /// </summary>
        public int AllocationTimeout
        {
            set { allocationTimeout = value; }
        }

        
        /// <summary>
        /// Callers use this only for NONE and CUSTOM; for any other mode it returns an empty
        /// WebProxy, which means a direct connection.
        /// </summary>
        private WebProxy CreateWebProxy()
        {
            WebProxy webProxy = new WebProxy();
            if(proxyMode == ProxyModeType.NONE)
            {
                webProxy = new WebProxy();
                logger.Debug("PatternManagerRegistryImpl::SetWebProxySettings(), no proxy used");
            }
            else if(proxyMode == ProxyModeType.CUSTOM)
            {
                webProxy = new WebProxy(proxyAddress);
                // The proxy credentials are kept in the credential store, where the settings save them.
                Credential proxyCredential = new Credential { Target = "PrintProcessorProxy" };
                // When the "PrintProcessorProxy" entry loads, its values overwrite the
                // ProxyUsername and ProxyPassword fields. The overwrite persists for later calls
                // and getters.
                if (proxyCredential.Load())
                {
                    proxyUsername = proxyCredential.Username;
                    proxyPassword = proxyCredential.Password;
                }
                // Without a username the proxy gets no credentials at all, so an unauthenticated
                // proxy works with the fields left empty.
                if(proxyUsername != string.Empty)
                {
                    webProxy.Credentials = new NetworkCredential(proxyUsername, proxyPassword, proxyDomain);
                }
                logger.Debug("PatternManagerRegistryImpl::SetWebProxySettings(), using proxy at " + proxyAddress);
            }

            return webProxy;
        }

        private HttpWebRequest GetWebRequest(string url)
        {

            HttpWebRequest wr = (HttpWebRequest)WebRequest.Create(url);
            wr.Timeout = allocationTimeout * 1000; // milliseonds

            // Credentials are read from the store again on every request, so a change in the store
            // takes effect without a restart.
            Credential cred = new Credential();
            cred.Target = "PrintProcessor";
            cred.Load();

            CredentialCache credCache = new CredentialCache();
            // The credential is registered for the Basic scheme and this URL only, so it is sent
            // just to that prefix and only when the server asks for Basic.
            credCache.Add(new Uri(url), "Basic", new NetworkCredential(cred.Username, cred.Password));
            wr.Credentials = credCache;

            if (wr.Method == "POST")
            {
                wr.SendChunked = true;
            }
            else
            {
                wr.SendChunked = false;
            }


            // In DEFAULT mode the request keeps the system proxy assigned by WebRequest; only that
            // proxy's credentials are replaced with the logged-on account's.
            if(proxyMode == ProxyModeType.DEFAULT)
            {
                wr.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
            }
            else
            {
                wr.Proxy = CreateWebProxy();
            }

            return wr;

        }

        /// <summary>
        /// Same credential and proxy setup as GetWebRequest, but for WebClient calls, and with no
        /// timeout set.
        /// </summary>
        private WebClient GetWebClient(string url)
        {

           
            WebClient wc = new WebClient();

            Credential cred = new Credential();
            cred.Target = "PrintProcessor";
            cred.Load();

            CredentialCache credCache = new CredentialCache();
            credCache.Add(new Uri(url), "Basic", new NetworkCredential(cred.Username, cred.Password));
            wc.Credentials = credCache;

            if(proxyMode == ProxyModeType.DEFAULT)
            {
                wc.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
            }
            else
            {
                wc.Proxy = CreateWebProxy();
            }

            return wc;

        }



        public PatternManagerResponse AllocatePattern(string appId, string[] labels, string host, int copies, int pages, int appVersion)
        {

            Uri uriPAMAddress;
            // With no host given, the host part of the registry URL is sent instead.
            if (host == null)
            {
                uriPAMAddress = new Uri(patternManagerUrl);
                host = uriPAMAddress.Host;
            }

            // Only the first label goes into the query string, and only it is URL-encoded there;
            // appId and host are appended as given. An empty labels array throws at this point.
            string requestURL = patternManagerUrl + "?action=allocate&appid=" + appId + "&host=" + host + "&label=" + HttpUtility.UrlEncode(labels[0]) + "&copies=" + copies;

            // pages and appVersion are added only when positive, so zero or a negative value means
            // "not specified".
            if (pages > 0)
            {
                requestURL += ("&pages=" + pages);
            }

            if (appVersion > 0)
            {
                requestURL += ("&appVersion=" + appVersion);
            }


            logger.Debug("PatternManagerRegistryImpl::AllocatePattern - About to contact registry at " + requestURL);

            HttpWebRequest wr = GetWebRequest(requestURL);

            wr.Method = "POST";
            wr.KeepAlive = true;
            wr.ContentType = "application/x-www-form-urlencoded";

            String postData = "";
            // Every label, including the first, is also posted in the body. Labels "a b" and "c"
            // give "label[]=a+b&label[]=c&", with a trailing '&'.
            for (int i = 0; i < labels.Length; i++)
            {
                postData += ("label[]=" + System.Web.HttpUtility.UrlEncode(labels[i]) + "&");
            }

            Byte[] bytData = System.Text.Encoding.UTF8.GetBytes(postData);


            // Prepare web request... 
            wr.ContentLength = bytData.Length;
            // ContentLength is assigned before the request stream is opened, as HttpWebRequest
            // requires. The body is then written in full before GetResponse.
            Stream reqstr = wr.GetRequestStream();
            reqstr.Write(bytData, 0, bytData.Length);
            reqstr.Close();

            PatternManagerResponse response = new PatternManagerResponse();
            HttpWebResponse hwr;
            try
            {
                hwr = (HttpWebResponse)wr.GetResponse();
            }
            catch (WebException ex)
            {
                // An HTTP error status yields a response that carries only StatusCode. A timeout
                // or any other network failure returns null, so callers must handle both outcomes.
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    HttpWebResponse errorResponse = (HttpWebResponse)ex.Response;
                    response.StatusCode = (int)errorResponse.StatusCode;
                    errorResponse.Close();
                    logger.Warn("PatternManager::Allocate, protocol error: '" + ex.Message + "'");
                }
                else if (ex.Status == WebExceptionStatus.Timeout)
                {
                    logger.Error("PatternManager::Allocate, time-out occured while allocating pattern! This means that patterns could have been lost: '" + ex.Message + "'");
                    response = null;
                }
                else
                {
                    logger.Warn("PatternManager::Allocate, connection error: '" + ex.Message + "'");
                    response = null;
                }

                return response;
            }

            // We don't want to loose track of status codes when we don't get errors...
            response.StatusCode = (int)hwr.StatusCode;

            // We always get headers, even in error conditions...
            WebHeaderCollection responseHeaders = hwr.Headers;
            // Headers are logged for diagnostics only.
            for (int i = 0; i < responseHeaders.Count; i++)
            {
                logger.Debug("Response header: " + responseHeaders.GetKey(i) + ": " + responseHeaders[i]);
            }

            // Only read data if there is any...
            Stream str = hwr.GetResponseStream();
            StreamReader reader = new StreamReader(str);

            // Reads the body in 256-character chunks until Read returns 0, then hands the whole
            // text to ParseResponse.
            char[] cbuffer = new char[256];
            int sz = reader.Read(cbuffer, 0, 256);
            string responseData = "";
            while (sz > 0)
            {
                responseData += new string(cbuffer, 0, sz);
                sz = reader.Read(cbuffer, 0, 256);
            }
            logger.Debug("Response data: " + responseData);
            response.ParseResponse(responseData);
            reader.Close();
            str.Close();

            hwr.Close();

			return response;
		}

		public PatternManagerResponse FetchLicense(string appName, string pattern, string host)
        {
            // Only the pattern is URL-encoded; appName and host go into the query as given. Both
            // licence actions share the download and error handling of FetchLicenseFromUrl.
            string requestUrl = patternManagerUrl + "?action=fetchlicense&app=" + appName + "&host=" + host + "&pattern=" + HttpUtility.UrlEncode(pattern);
            return FetchLicenseFromUrl(requestUrl);
		}

		public PatternManagerResponse FetchNeoLicense(string appName, string pattern, string host)
        {
            string requestUrl = patternManagerUrl + "?action=fetchNeolicense&app=" + appName + "&host=" + host + "&pattern=" + HttpUtility.UrlEncode(pattern);
            return FetchLicenseFromUrl(requestUrl);
		}

		/// <summary>
		/// Downloads a license file from the given url
		/// </summary>
		/// <param name="requestUrl"></param>
		/// <returns>The response holding the license data, or null if the request failed</returns>
		private PatternManagerResponse FetchLicenseFromUrl(string requestUrl)
		{
			logger.Debug("PatternManagerRegistryImpl::FetchLicense - About to fetch license from PAM at " + requestUrl);
            HttpWebRequest wr = GetWebRequest(requestUrl);

            wr.Method = "GET";

			PatternManagerResponse response = new PatternManagerResponse();

            HttpWebResponse hwr;
            try
            {
                hwr = (HttpWebResponse)wr.GetResponse();
            }
            catch (WebException ex)
            {
                // Every WebException ends in null, so callers cannot tell an HTTP error status
                // from a connection failure.
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    HttpWebResponse errorResponse = (HttpWebResponse)ex.Response;
                    response.StatusCode = (int)errorResponse.StatusCode;
                    logger.Warn("PatternManager::FetchLicense, protocol error: '" + ex.Message + "'");
                }
                else
                {
                    logger.Warn("PatternManager::FetchLicense, connection error: '" + ex.Message + "'");
                }
                return null;
            }
			
			Stream str = hwr.GetResponseStream();
			StreamReader reader = new StreamReader(str);

            // The file name is taken from the Content-Disposition header.
            string fileName = GetFileNameFromHeaders(hwr);

			MemoryStream memStream = new MemoryStream();
            // The whole body is buffered in memory before the connection is closed, so the
            // returned response does not depend on the network stream.
            str.CopyTo(memStream);

			reader.Close();
			str.Close();

			hwr.Close();
			
			return new PatternManagerResponse(memStream, fileName);
		}

        private string GetFileNameFromHeaders(HttpWebResponse myHttpWebResponse)
        {
            string filename = myHttpWebResponse.GetResponseHeader("Content-Disposition");
            // Takes everything after the first '=' and strips surrounding quotes, so `attachment;
            // filename="lic.dat"` gives lic.dat. Without an '=', IndexOf returns -1 and the whole
            // header value is used.
            string returnValue = filename.Substring(filename.IndexOf("=") + 1).Trim(new char[] { '"' });
            logger.Debug("Filename: " + returnValue);
            return returnValue;
        }


		public string[] ListApps()
		{
			string requestUrl = patternManagerUrl + "?action=listapps";
			logger.Info("PatternManager::ListApps - About to fetch list of apps from Registry at " + requestUrl);

			WebClient wc = GetWebClient(requestUrl);

			string res = wc.DownloadString(requestUrl);
			// Each non-empty line is one app, so "a\nb\n\n" gives ["a","b"]. Errors from
			// DownloadString propagate to the caller.
			return res.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

		}

		public Hashtable FetchApp(string appId)
		{
			// Version 0 adds no appVersion parameter, so the registry is asked for the app
			// unconditionally.
			return FetchApp(appId, 0);
		}

		public Hashtable FetchApp(string appId, int currentAppVersion)
		{
			string requestUrl = patternManagerUrl + "?action=fetchapp&appid=" + appId;

			// A positive version lets the registry answer 304 Not Modified when the app is
			// current.
			if (currentAppVersion > 0)
            {
				requestUrl += ("&appVersion=" + currentAppVersion);
			}
			logger.Info("PatternManager::FetchApp - About to fetch app " + appId + " Appversion " + currentAppVersion + " from Registry at " + requestUrl);

            WebClient wc = GetWebClient(requestUrl);
            byte[] res = null;

            try
            {
                res = wc.DownloadData(requestUrl);
            }
            catch(WebException ex)
            {
                // 304 is the only WebException handled: the error response is closed and null
                // means "no update". Every other failure is rethrown.
                if ((ex.Status == WebExceptionStatus.ProtocolError) && (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.NotModified))
                {
                    logger.Debug("PatternManagerRegistryImpl::FetchApp - Application doesn't need to be updated");
                    ex.Response.Close();
                    return null;
                }
                else
                    throw ex;

            }
			
			// If the filename header is missing, it falls back to "unknown.dpp". Missing version
			// and modified headers are stored as null, since the header indexer returns null for
			// absent names.
			string fileName = wc.ResponseHeaders["X-LANTARIA-filename"];
			if (fileName == null)
            {
				fileName = "unknown.dpp";
			}
			// Callers read back the keys "filename", "filedata" (the raw bytes), "version" and
			// "modified".
			return new Hashtable() {  { "filename", fileName }, {"filedata", res}, {"version", wc.ResponseHeaders["X-LANTARIA-version"]}, {"modified", wc.ResponseHeaders["X-LANTARIA-modified"]} };
		}
       
        /// <summary>
        /// Static, so registration is shared by all instances. It is set only after
        /// RegisterWithRegistry returns without throwing, so a failed attempt is tried again on the
        /// next init call.
        /// </summary>
        private static bool hasRegistered = false;

		public void init()
		{
			try
			{
				if (!hasRegistered)
                {
					RegisterWithRegistry();
					hasRegistered = true;
				}
			}
			catch (Exception e)
			{
				// Registration failures are logged and swallowed, so initialisation continues
				// without the registry.
				logger.Error("PatternManagerRegistryImpl::Init, unable to register with register at " + patternManagerUrl + ". Error: " + e.Message);
			}
		} 

		public bool TestConnection(string serverAddress)
		{
            try
            {
                HttpWebRequest wr = GetWebRequest(serverAddress);
                // Redirects are not followed, so a 302 surfaces as a protocol error and is counted
                // below as a live registry.
                wr.AllowAutoRedirect = false;

                wr.Method = "GET";
                WebResponse resp = wr.GetResponse();
                resp.Close();
                return true;
            }
            catch (WebException ex)
            {
                bool stdProtocolError = false;
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    HttpWebResponse errResp = (HttpWebResponse)ex.Response;
                    // A 401, 409 or 302 shows that a server answered, so it returns true. Any
                    // other status, a connection failure or a non-web exception returns false.
                    if ((errResp.StatusCode == HttpStatusCode.Unauthorized) ||
                        (errResp.StatusCode == HttpStatusCode.Conflict) ||
                        (errResp.StatusCode == HttpStatusCode.Found))
                    {
                        // These errors are okay, maybe required, and mean that the registry is actually working...
                        stdProtocolError = true;
                    }
                    errResp.Close();
                }

                if (!stdProtocolError)
                {
                    logger.Debug("PatternManagerRegistryImpl::TestConnection(), web exception", ex);
                }
                return stdProtocolError;
            }
            catch (Exception ex)
            {
                logger.Debug("PatternManagerRegistryImpl::TestConnection(), connection failed", ex);
                return false;
            }


        }
		
		private void RegisterWithRegistry()
		{
            Credential cred = new Credential();
            cred.Target = "PrintProcessor";
            cred.Load();
            // An empty stored username returns without contacting the registry. Because nothing is
            // thrown, init still sets hasRegistered.
            if (cred.Username.Equals(string.Empty)) //do not try to register if we cannot authenticate
            {
                return;
            }

            // The executing assembly's version is sent with the registration request.
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            AssemblyName assemblyName = executingAssembly.GetName();
            Version assemblyVersion = assemblyName.Version;
            string assemblyVersionString = assemblyVersion.ToString();

            string requestUrl = patternManagerUrl + "?action=registerprintprocessor&version=" + assemblyVersionString;
			logger.Debug("PatternManagerRegistryImpl::RegisterWithRegistry - About to register with Registry at " + requestUrl);

            WebClient wc = GetWebClient(requestUrl);

            // The reply body is ignored; only an exception signals failure.
            wc.DownloadData(requestUrl);
		
		}

        /// <summary>
        /// overlayDataFiles[i] is paired with patternIds[i], and each file goes into form field
        /// "file_i" with the pattern ID as its file name. Files are streamed straight into the
        /// request, with no ContentLength set and nothing buffered in memory.
        /// </summary>
        public void UploadOverlayData(string[] patternIds, string[] overlayDataFiles)
        {
            string url = patternManagerUrl + "?action=uploadmultioverlaydata";
            logger.Debug("PatternManagerRegistryImpl::UploadOverlayData(), uploading files '" + string.Join(", ", overlayDataFiles) + "' to '" + url + "'");

            HttpWebRequest wr = GetWebRequest(url);

            wr.Method = "POST";
            wr.KeepAlive = false;

            // The boundary is the current tick count in hex, so it differs between uploads.
            string boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");

            wr.ContentType = "multipart/form-data; boundary=" + boundary;
            
            // Header
            byte[] boundarybytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
            byte[] closingbytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
            string formdataTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: application/octet-stream\r\n\r\n";

			Stream stream = wr.GetRequestStream();
            stream.Write(boundarybytes, 0, boundarybytes.Length);

            for (int i = 0; i < patternIds.Length; i++)
            {
                string formitem = string.Format(formdataTemplate, "file_" + i, patternIds[i]);
                byte[] formitembytes = System.Text.Encoding.UTF8.GetBytes(formitem);
                stream.Write(formitembytes, 0, formitembytes.Length);

                using (FileStream overlayFileStream = new FileStream(overlayDataFiles[i], FileMode.Open))
                {
                    CopyStream(overlayFileStream, stream);
                }

                // After every part but the last comes a plain boundary; after the last comes the
                // closing "--" boundary. With three IDs, i = 0 and 1 write the boundary and i = 2
                // writes the closing one.
                byte[] delimiterbytes = i < patternIds.Length - 1 ? boundarybytes : closingbytes;
                stream.Write(delimiterbytes, 0, delimiterbytes.Length);
            }

            stream.Close();
			
            // Errors from GetResponse are not caught and propagate to the caller.
            WebResponse result = wr.GetResponse();
			
            Stream str = result.GetResponseStream();
            StreamReader reader = new StreamReader(str);
			
            string responseData = reader.ReadToEnd();
            reader.Close();
            str.Close();
			
            result.Close();

            logger.Debug("PatternManagerRegistryImpl::UploadOverlayData(), response to file upload: " + responseData);			
        }

        /// <summary>
        /// Copies in 1024-byte blocks until Read returns 0, leaving both streams open.
        /// </summary>
        public static void CopyStream(Stream input, Stream output)
        {
            byte[] buffer = new byte[1024];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// Builds the whole multipart body in a MemoryStream first, so ContentLength can be set
        /// exactly before sending. Field names run file1, file2 and so on, and each part's file
        /// name is the path as passed.
        /// </summary>
        private string UploadFiles(string url, string[] filePaths, string[] patternIds)
        {
            HttpWebRequest wr = GetWebRequest(url);

            wr.Method = "POST";
            wr.KeepAlive = false;

            string boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");

            wr.ContentType = "multipart/form-data; boundary=" + boundary;
            using (MemoryStream mem = new MemoryStream())
            {
                // Header
                byte[] boundarybytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
                byte[] closingbytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
                mem.Write(boundarybytes, 0, boundarybytes.Length);


                string formdataTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: application/octet-stream\r\n\r\n";
                int fileNumber = 1;

                foreach (string filePath in filePaths)
                {
                    string formitem = string.Format(formdataTemplate, "file" + fileNumber++, filePath);
                    byte[] formitembytes = System.Text.Encoding.UTF8.GetBytes(formitem);
                    mem.Write(formitembytes, 0, formitembytes.Length);

                    byte[] buffer = File.ReadAllBytes(filePath);
                    mem.Write(buffer, 0, buffer.Length);

                    // fileNumber has already moved past the current file. With three paths it is 2
                    // and 3 after the first two files (plain boundary) and 4 after the last
                    // (closing boundary).
                    byte[] delimiterbytes = fileNumber <= filePaths.Length ? boundarybytes : closingbytes;
                    mem.Write(delimiterbytes, 0, delimiterbytes.Length);
                }

                wr.ContentLength = mem.Length;
                Stream reqStream = wr.GetRequestStream();
                // The buffer is rewound before it is read out, because writing left its position
                // at the end.
                mem.Position = 0;
                byte[] tempBuffer = new byte[mem.Length];
                mem.Read(tempBuffer, 0, tempBuffer.Length);
                mem.Close();

                reqStream.Write(tempBuffer, 0, tempBuffer.Length);
                reqStream.Close();

                WebResponse result = wr.GetResponse();

                Stream str = result.GetResponseStream();
                StreamReader reader = new StreamReader(str);
                string responseData = reader.ReadToEnd();

                reader.Close();
                str.Close();
                result.Close();


                return responseData;
            }
        }

		
	}
}
