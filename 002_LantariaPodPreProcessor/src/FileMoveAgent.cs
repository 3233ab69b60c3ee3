using System;
using System.IO;
using log4net;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// Moves an intermediary file to its destination.
	/// </summary>
	/// <remarks>
	/// PreProcessor uses a lot of intermediary files when transforming a job from pdf into pod.<br />
	/// Having to create an intermediary file every time the PreProcessor needed to manipulate the generated file was
	/// inefficient, so we created a class that keeps track of those files. When the FileMoveAgent is called it knows 
	/// all the intermediary files and it only copies/moves the last one to its destination.
	/// 
	/// Shared library dependencies:<br />
	/// - log4net.<br />
	/// - Lantaria.Pod.TempFileService.
	/// </remarks>
	internal class FileMoveAgent : IProcessor
	{
		private ILog logger;
		private string destinationDir;
		
		/// <value>
		/// Property to set this class logger instance
		/// </value>
		public ILog Logger
		{
			set { logger = value; }
		}
		
		/// <value>
		/// Property to set the output directory
		/// </value>
		public string DestinationDir
		{
			set { destinationDir = value; }
		}
		
		/// <summary>
		/// Takes the last generated file by the PreProcessor and moves it to the output folder.
		/// </summary>
		/// <param name="job">
		/// An instance of ProcessingJob
		/// </param>
		/// <returns>
		/// No return value as per IProcessor. 
		/// </returns>
		public void Process(ProcessingJob job)
		{
			logger.Info("FileMoveAgent::Process, Starting processing jobId: " + job.JobId);
				
			string sourceFile = job.GetStringProperty("FileToSave");
			
			// destinationDir is concatenated directly, so it must end with a path separator.
			string destinationFile = destinationDir + job.SubstituteWithProperties("DestinationFile");
			
			logger.Debug("FileMoveAgent::Process(), moving file " + sourceFile + " to " + destinationFile);						
		
			try {
				
				// File.Move fails if the target exists, so an older output file is removed first
				// and replaced.
				if( File.Exists(destinationFile) )
					File.Delete(destinationFile);
				

				// The source file is moved, not copied; it no longer exists in the temp area
				// afterwards.
				File.Move(sourceFile, destinationFile);
				logger.Debug("FileMoveAgent::Process(), move succeeded.");
				
			}
			catch ( Exception e ) {
				// Only the message is logged; the job is marked failed and the source file may
				// still be in place.
				logger.Error("FileMoveAgent::Process, move FAILED: " + e.Message);
				job.Status = ProcessingJob.JobStatus.FAILURE;
				return;
			}
		}
	}
}
