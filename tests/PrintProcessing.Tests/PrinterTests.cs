/*
 * Sends PostScript through the print step as the service joins it: a ForwardingProcessor
 * "formPrinter" around a WindowsPrintAgent, with the printer named in the job file. The
 * constructor finds scripts/ above Bin and runs printers.sh, which must set up the CUPS queues,
 * OfficeLaser among them, before any test. Print writes the form, config and job files into dir
 * and runs the step. The tests then check the job's status and what the queue wrote under
 * PrintedDir.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Lantaria.Pod.PreProcessor;
using Xunit;

namespace PrintProcessing.Tests
{
	/// <summary>
	/// The print step as the service joins it (a ForwardingProcessor "formPrinter" around a
	/// WindowsPrintAgent, the printer named by the job file) printing through the spooler stand-in
	/// to the CUPS queues of scripts/printers.sh, which write what they print to files.
	/// </summary>
	public class PrinterTests : ServiceFolder
	{
		private const string PrintedDir = "/var/spool/printed";

		public PrinterTests()
		{
			string root = Bin;
			while (!Directory.Exists(Path.Combine(root, "scripts")))
				root = Path.GetDirectoryName(root) ?? throw new DirectoryNotFoundException("no scripts/ above " + Bin);
			ProcessStartInfo start = new ProcessStartInfo("bash", "\"" + Path.Combine(root, "scripts", "printers.sh") + "\"");
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			using (Process script = Process.Start(start))
			{
				string queues = script.StandardOutput.ReadToEnd();
				script.WaitForExit();
				// The script must exit 0 and list OfficeLaser, otherwise every test in this class
				// is meaningless.
				Assert.True(script.ExitCode == 0 && queues.Contains("OfficeLaser"), "printers.sh: " + queues);
			}
		}

		private ProcessingJob Print(string printerName, string document)
		{
			File.WriteAllText(Path.Combine(dir, "form.ps"), document);
			File.WriteAllText(Path.Combine(dir, "config.xml"), "<form><PatternType>unique</PatternType></form>");
			File.WriteAllText(Path.Combine(dir, "job.xml"), "<root><settings xmlns='http://www.velrimex.se/printprocessor'><processors>" +
				"<object ref='formPrinter'><property name='PrinterName' value='" + printerName + "'/></object>" +
				"</processors></settings></root>");
			ProcessingJob job = new ProcessingJob(1, "app", Log);
			job.JobDataFile = Path.Combine(dir, "job.xml");
			job.SetProperty("PrintPsFile", Path.Combine(dir, "form.ps"));
			job.SetProperty("FormConfigFile", Path.Combine(dir, "config.xml"));
			job.PatternIds = new[] { "1.2.3.4" };
			WindowsPrintAgent agent = new WindowsPrintAgent();
			agent.Logger = Log;
			// The agent's own printer name is empty, so only the PrinterName in job.xml picks the
			// printer.
			agent.PrinterName = "";
			// The mapping hands PrintPsFile to the agent as FilesToPrint.
			Forward("formPrinter", "PrintPsFile:FilesToPrint", agent).Process(job);
			return job;
		}

		[Fact]
		public void PostScriptArrivesInTheQueuesFile()
		{
			// The random GUID title makes this document unique, so a file left by an earlier run
			// cannot match it.
			string document = "%!PS-Adobe-3.0\n%%Title: " + Guid.NewGuid() +
				"\n/Helvetica findfont 24 scalefont setfont 72 720 moveto (Printed) show showpage\n%%EOF\n";
			ProcessingJob job = Print("OfficeLaser", document);
			Assert.True(job.IsPrinted);
			Assert.Equal(ProcessingJob.JobStatus.SUCCESS, job.Status);

			string printed = Path.Combine(PrintedDir, "OfficeLaser.prn");
			// Polls every 100 ms, at most 300 times (about 30 s), until the queue has written
			// exactly this document.
			for (int i = 0; i < 300 && !(File.Exists(printed) && File.ReadAllText(printed) == document); i++)
				Thread.Sleep(100);
			Assert.Equal(document, File.ReadAllText(printed));
		}

		[Fact]
		public void UnknownPrinterIsRetriedLater()
		{
			ProcessingJob job = Print("NoSuchPrinter", "%!PS\nshowpage\n");
			Assert.False(job.IsPrinted);
			// An unknown printer is treated as transient: the job waits for a retry instead of
			// failing.
			Assert.Equal(ProcessingJob.JobStatus.RETRY_LATER, job.Status);
		}

		[Fact]
		public void AStringForAnUnknownPrinterIsNotReportedSent()
		{
			Assert.False(RawPrinterHelper.SendStringToPrinter("NoSuchPrinter", "%!PS\nshowpage\n"));
		}

		/// <summary>A print system that goes away mid-document: its lp ends without reading.</summary>
		[Fact]
		public void APrinterLostMidDocumentLetsTheFileGo()
		{
			string bin = Path.Combine(dir, "bin"), path = Environment.GetEnvironmentVariable("PATH");
			Directory.CreateDirectory(bin);
			// This lp exits at once without reading its input. Putting bin first on PATH makes it
			// shadow the real one.
			File.WriteAllText(Path.Combine(bin, "lp"), "#!/bin/sh\nexit 0\n");
			Process.Start("chmod", "+x " + Path.Combine(bin, "lp")).WaitForExit();
			Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
			try
			{
				// 1 << 20 is 1,048,576 '%' characters, far more than a pipe holds, so writing to
				// the exited lp breaks part way through.
				ProcessingJob job = Print("OfficeLaser", "%!PS\n" + new string('%', 1 << 20) + "\nshowpage\n");
				Assert.Equal(ProcessingJob.JobStatus.RETRY_LATER, job.Status);
			}
			finally
			{
				// PATH is restored in finally so later tests find the real lp.
				Environment.SetEnvironmentVariable("PATH", path);
			}
			// Rewriting form.ps after the failure is the check that the agent released the file.
			File.WriteAllText(Path.Combine(dir, "form.ps"), "%!PS\nshowpage\n");
		}
	}
}
