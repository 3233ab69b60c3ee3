/*
 * Uploads the job's zipped output files to the registry under the job's allocated pattern ids.
 * Every failure becomes a retry with no limit on retries, so the job is kept until the upload
 * succeeds.
 */
using System;
using log4net;
using Lantaria.Pod.PreProcessor;

namespace Lantaria.Pod.PreProcessor {
    internal class RegistryHttpExportAgent : IProcessor {
        /// <summary>
        /// When an HTTP error response carries this header, its value replaces the exception
        /// message in the log.
        /// </summary>
        public const string HEADER_PAPER_DESC = "X-LANTARIA-paper-desc";
        private ILog logger;
        private PatternManagerRegistryImpl registry;

        /// <summary>
        /// Sets the logging object to use
        /// </summary>
        public ILog Logger {
            set { logger = value; }
        }

        public PatternManagerRegistryImpl Registry {
            set { registry = value; }
        }


        public void Process(ProcessingJob job) {
            logger.Info("RegistryHttpExportAgent::Process(), uploading overlay data");
            try {
                registry.UploadOverlayData(job.PatternIds, job.GetStringArrayProperty("ZippedFilePaths"));
            }
            catch (System.Net.WebException e) {
                if (e.Status == System.Net.WebExceptionStatus.ProtocolError) {
                    // A protocol error means the server answered with an error status, so Response
                    // holds that HttpWebResponse; it is closed once the header has been read.
                    System.Net.HttpWebResponse errorResponse = (System.Net.HttpWebResponse)e.Response;
                    string errMsg = e.Message;
                    string desc = errorResponse.Headers.Get(HEADER_PAPER_DESC);
                    errorResponse.Close();
                    if (desc != null) {
                        errMsg = desc;
                    }
                    logger.Error("RegistryHttpExportAgent::Process, protocol error: '" + errMsg + "'");
                    job.Status = ProcessingJob.JobStatus.RETRY_LATER;
                    job.MaxRetries = ProcessingJob.RETRIES_UNLIMITED;
                } else {
                    logger.Error("RegistryHttpExportAgent::Process, connection error: '" + e.Message + "'");
                    job.Status = ProcessingJob.JobStatus.RETRY_LATER;
                    job.MaxRetries = ProcessingJob.RETRIES_UNLIMITED;
                }
            }
            catch (Exception e) {
                // Failures of any other type are handled the same way as network errors.
                logger.Error("RegistryHttpExportAgent::Process, exception: " + e.Message);
                job.Status = ProcessingJob.JobStatus.RETRY_LATER;
                job.MaxRetries = ProcessingJob.RETRIES_UNLIMITED;
            }
        }
    }
}
