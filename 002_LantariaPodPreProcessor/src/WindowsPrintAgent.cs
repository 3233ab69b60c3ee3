using System;
using System.IO;
using System.Diagnostics;
using log4net;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// Provides functionality for printing files named by a pression the job property "FilesToPrint", that must be a one
	/// dimensional string array of absolute filenames to print.<br>
	/// Alternatively, the way to print to can be redirected by the runtime job argument "PrinterName"
	/// </br>
	/// </summary>
	internal class WindowsPrintAgent : IProcessor
	{
		private ILog logger;
		private string strPrinterName;
		private string strOverrideNameField;
		private const bool PRINT_STATUS_SUCCESS = true;
		private const bool PRINT_STATUS_ERROR = false;

		public WindowsPrintAgent()
		{
		}

		public ILog Logger
		{
			set {logger = value;}
		}

		/// <summary>
		/// Gets or sets the name of the printer to print to.
		/// </summary>
		public string PrinterName
		{
			get
			{
				return strPrinterName;
			}

			set
			{
				strPrinterName = value;
			}
		}
		
		public string PrinterNameOverrideField 
		{
			set {strOverrideNameField = value;}
		}

		public void Process(ProcessingJob job)
		{
			// Stops a retried job from printing twice once one run has succeeded.
			if (job.IsPrinted)
			{
				logger.Info("WindowsPrintAgent::Process(), job has already been printed.");
				return;
			}
			
			// Print the paper
			string[] filesToPrint = job.GetStringArrayProperty("FilesToPrint");

			// Only the first entry of FilesToPrint is ever printed.
			if (! File.Exists(filesToPrint[0])) {
				logger.Error("WindowsPrintAgent::Process, File does not exist: " + filesToPrint[0]);
				job.Status = PreProcessor.ProcessingJob.JobStatus.FAILURE;
				return;
			}
			
			logger.Debug("WindowsPrintAgent::Process(), about to print: " + filesToPrint[0] + " (" + (new FileInfo(filesToPrint[0]).Length / 1024) + " kB)");

			string selectedPrinter = strPrinterName;
			if (job.HasProperty("PrinterName"))
				selectedPrinter = job.GetStringProperty("PrinterName");
			
			// The spool document name comes from the labels, falling back to the pattern ids when
			// there are no labels.
			string printDocName = String.Join(", ", job.Labels);
			if (printDocName == "")
				printDocName = string.Join(", ", job.PatternIds);

			int numCopies = 1;
			// only multiple print every other printtype then pdf
			if (job.FormConfig.PatternType == ProcessingConfig.PatternType.Copied)
			{
				numCopies = job.NumCopies;
			}

			int numPrints = 0;
			for(int c=0; c<numCopies; c++) {			
				try {
					// Print the file!
					if (RawPrinterHelper.SendChunkedFileToPrinter(selectedPrinter, filesToPrint[0], printDocName))
					{
						job.Status = ProcessingJob.JobStatus.SUCCESS;
						numPrints++;
					}
				} catch (Exception e) {
					// Printing failed!
					logger.Error("WindowsPrintAgent::Process, caught exception when sending file to printer:" + e.Message);
					// Any exception abandons the remaining copies. IsPrinted stays false, so a
					// retry resends every copy.
					job.Status = ProcessingJob.JobStatus.RETRY_LATER;
					return;
				}
			}
			
			if (numPrints == 0)
			{
				logger.Error("WindowsPrintAgent::Process, printing of form named '" + printDocName + "' to printer '" + selectedPrinter + "' FAILED!");
				// Print failed, but we have a valid PS, so retry later - keeping the PS and this PreProcessor.
				job.Status = ProcessingJob.JobStatus.RETRY_LATER;
				return;
			}
			else
			{
				string message = "WindowsPrintAgent::Process, printed form named '" + printDocName + "' on '" + selectedPrinter + "'";
				if (numCopies > 1)
					message += " (" + numPrints + " of " + numCopies + " successfully)";
				logger.Info(message);		
				// Set when at least one copy succeeded, even if some copies returned false.
				job.IsPrinted = true;
			}
		}
	}
}
