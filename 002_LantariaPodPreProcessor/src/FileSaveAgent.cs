/*
 * Copies the job's file named by FileToSave to a destination built from the DestinationFile
 * property after property substitution, and places relative paths under DestinationDir. Logger
 * must be set before Process runs. A failed copy is logged and marks the job for a later retry
 * instead of throwing.
 */
using System;
using System.IO;
using System.Diagnostics;
using log4net;

namespace Lantaria.Pod.PreProcessor
{
	internal class FileSaveAgent : IProcessor
	{
		private ILog logger;
		private string destinationDir;
		
		public FileSaveAgent()
		{
		}

		public ILog Logger
		{
			set {logger = value;}
		}

		public string DestinationDir
		{
			set {destinationDir = value;}
		}

		public void Process(ProcessingJob job)
		{
			logger.Debug("FileSaveAgent::Process(), Starting processing jobId: " + job.JobId);

			string strSourceFilePath = job.GetStringProperty("FileToSave");
			string strDestinationFilePath = job.SubstituteWithProperties("DestinationFile");

			// A relative destination is placed under DestinationDir.
			if (!Path.IsPathRooted(strDestinationFilePath)) {
				// Plain concatenation, so DestinationDir needs a trailing separator: "C:\out" and
				// "a.pdf" give "C:\outa.pdf".
				strDestinationFilePath = destinationDir + strDestinationFilePath; 
			}

			// Bugfix to NECC-273: replace pipes with underscores in file names
			strDestinationFilePath = strDestinationFilePath.Replace("|", "_");

			logger.Debug("FileSaveAgent::Process, copying file "+strSourceFilePath+" to "+strDestinationFilePath);
			try{
				// The true argument overwrites an existing destination file.
				File.Copy(strSourceFilePath, strDestinationFilePath, true);
				logger.Debug("FileSaveAgent::Process(), copying succeeded.");
			} catch (Exception e) {
				logger.Error("FileSaveAgent::Process, copying FAILED: "+e.Message);
				job.Status = PreProcessor.ProcessingJob.JobStatus.RETRY_LATER;
			}
			
		}

	}
}
