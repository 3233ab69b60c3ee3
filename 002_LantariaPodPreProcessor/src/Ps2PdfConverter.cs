/*
 * Turns the PostScript file named by FileToConvertToPdf into a PDF in a new temp file and records
 * it as PdfFile. Logger and TmpFileService must be set first. A missing input property or any
 * conversion exception marks the job FAILURE and returns without throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using log4net;

namespace Lantaria.Pod.PreProcessor
{
	internal class Ps2PdfConverter : IProcessor
	{
		/// <summary>
		/// Standard Win32 error codes, compared with NativeErrorCode below to add a hint to the
		/// log.
		/// </summary>
		private const int ERROR_FILE_NOT_FOUND = 2;
		private const int ERROR_ACCESS_DENIED = 5;

		private string ps2pdfOptions = "";
		private ILog logger;
		private TempFileService tempFileService;

		public Ps2PdfConverter()
		{
		}

		public ILog Logger
		{
			set {logger = value;}
		}

		public TempFileService TmpFileService
		{
			set {tempFileService = value;}
		}

		/// <summary>
		/// Provide options to ps2pdf.exe, such as PDFMark, etc..
		/// </summary>
		public string Ps2PdfOptions
		{
			get { return ps2pdfOptions; }
			set { ps2pdfOptions = value; }
		}

		/// <summary>
		/// Accepts any value and discards it.
		/// </summary>
		[Obsolete("Has no effect at all")]
		public string PaperSize
		{
            set { }
		}
		
		/// <summary>
		/// Convert Postscript to PDF, with the ps2pdf command
		/// </summary>
		/// <param name="job"></param>
		public void Process(ProcessingJob job)
		{			
			logger.Info("Ps2PdfConverter::Process, start converting Postscript to PDF: " + job.JobId);
			
			if (! job.HasProperty("FileToConvertToPdf"))
			{
				logger.Error("Ps2PdfConverter::Process, property FileToConvertToPdf was not set, unable to convert!");
				job.Status = ProcessingJob.JobStatus.FAILURE;
				return;
			}
			
			// A PdfFile that already exists on disk, such as one set by NeoPsGenerator, is kept
			// and the job is left unchanged. A PdfFile path that no longer exists is generated
			// again.
			if (job.HasProperty("PdfFile") && File.Exists(job.GetStringProperty("PdfFile")))
			{
				logger.Info("Ps2PdfConverter::Process, pdf file seems to already have been generated, skipping.");
				return;
			}

			string psFilePath = job.GetStringProperty("FileToConvertToPdf");
			
			// No extension is passed, so the output file gets .tmp.
			string outputPath = tempFileService.AllocateFile(job.JobId, job.ConfigName);
			logger.Debug("Ps2PdfConverter::Process(), starting ps2pdf with options: " + Ps2PdfOptions);
			
			try {
				PdfUtils.PS2Pdf(psFilePath, outputPath, Ps2PdfOptions);
			} catch (System.ComponentModel.Win32Exception e) {
				if (e.NativeErrorCode == ERROR_FILE_NOT_FOUND)
				{
					logger.Error("Ps2PdfConverter::Process, " + e.Message + ". Check the path.");
				}
				else if (e.NativeErrorCode == ERROR_ACCESS_DENIED)
				{
					logger.Error("Ps2PdfConverter::Process, " + e.Message + ". Permission denied executing command");
				}
				else
				{
					logger.Error("Ps2PdfConverter::Process, " + e.Message);
				}
				job.Status = ProcessingJob.JobStatus.FAILURE;
				return;
			} catch (Exception e) {
				logger.Error("Ps2PdfConverter::Process, " + e.Message);
				job.Status = ProcessingJob.JobStatus.FAILURE;
				return;
			}

			logger.Debug("Ps2PdfConverter::Process, successfully converted postscript to pdf.");

			// Set only after a successful conversion, so a failed run leaves any earlier PdfFile
			// value in place.
			job.SetProperty("PdfFile", outputPath);
		}
	}
}
