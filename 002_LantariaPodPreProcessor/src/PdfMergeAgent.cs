/*
 * Merges a foreground PDF onto a background PDF for a job. The two input paths come from the job
 * properties BackgroundPdf and ForegroundPdf. The output goes to a newly allocated .pdf temp file
 * whose path is stored as PdfMergedFile. Logger and TmpFileService must be set before Process
 * runs.
 */
using System;

namespace Lantaria.Pod.PreProcessor
{
    class PdfMergeAgent : IProcessor
    {
        private log4net.ILog logger;
        private TempFileService tempFileService;
        public log4net.ILog Logger
        {
            set { logger = value; }
        }

        public TempFileService TmpFileService
        {
            set { tempFileService = value; }
        }

        public void Process(ProcessingJob job)
        {
            logger.Info("PdfMergeAgent::Process, Starting processing jobId: " + job.JobId);

            String pdfBackgroundName = job.GetStringProperty("BackgroundPdf");
            String pdfForegroundName = job.GetStringProperty("ForegroundPdf");

            String outputName = tempFileService.AllocateFile(job.JobId, job.ConfigName, ".pdf");
            logger.Debug("PdfMergeAgent::Process, merging background file " + pdfBackgroundName + " with foreground file " + pdfForegroundName + " to file " + outputName);

            try
            {
                PdfUtils.PdfMergeFiles(pdfBackgroundName, pdfForegroundName, outputName);
                logger.Debug ("PdfMergeAgent::Process(), merge succeeded.");
                job.SetProperty("PdfMergedFile", outputName);
            } 
            catch (Exception e)
            {
                // On failure the job is marked FAILURE and PdfMergedFile is left unset, so later
                // steps find no merged file.
                logger.Error ("PdfMergeAgent::Process, merge FAILED: " + e);
                job.Status = ProcessingJob.JobStatus.FAILURE;
                return;
            }
        }
    }
}
