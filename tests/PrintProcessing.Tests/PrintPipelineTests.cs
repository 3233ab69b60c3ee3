/*
 * Installs the demo-unique app through RegistryFolder and the shared RegistryServer fixture, then
 * drives a job through the app's first two processors directly. The pre-processor reads the job
 * XML's settings and data, fills the prepop documents, assigns pattern ids and converts
 * backgrounds to EPS. The generator then writes overlay files per pattern and page. Ghostscript's
 * txtwrite device turns an overlay EPS into per-character markup, which the tests search for text
 * and left-edge x positions. The last test starts the whole service to see a refused licence
 * retried and then failed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Lantaria.Pod.PreProcessor;
using Xunit;

namespace PrintProcessing.Tests
{
	/// <summary>
	/// A form installed from the registry stand-in runs a print-job file through its steps as its
	/// app config joins them: data, patterns and settings, the overlay of each widget kind, and the
	/// licence that no file or fetch can give.
	/// </summary>
	public class PrintPipelineTests : RegistryFolder, IClassFixture<RegistryServer>
	{
		/// <summary>
		/// xUnit creates one RegistryServer for all tests in this class and hands it to the base
		/// class.
		/// </summary>
		public PrintPipelineTests(RegistryServer server) : base(server)
		{
		}

		/// <summary>The text Ghostscript finds on an EPS page, with each character's left edge.</summary>
		private static string PageText(string eps)
		{
			// TextFormat=0 makes txtwrite emit one element per character, each with a bbox and a c
			// attribute, and the regexes below depend on that. -dSAFER limits what the EPS can do
			// to the file system.
			Process gs = Process.Start(new ProcessStartInfo("gs", "-q -dSAFER -dBATCH -dNOPAUSE -sDEVICE=txtwrite -dTextFormat=0 -sOutputFile=- \"" + eps + "\"")
				{ UseShellExecute = false, RedirectStandardOutput = true });
			// Standard output is read to the end before WaitForExit, so a full pipe cannot stall
			// Ghostscript while the test waits.
			string xml = gs.StandardOutput.ReadToEnd();
			gs.WaitForExit();
			return xml;
		}

		/// <summary>The characters of that text run together.</summary>
		private static string Joined(string pageText)
		{
			// Only single-character c attributes are pulled out, and the whitespace after each
			// element is dropped. For example, elements with c="A" then c="n" join to "An", while
			// other tags stay in the string.
			return Regex.Replace(pageText, "<[^>]*c=\"(.)\"/>\\s*", "$1");
		}

		[Fact]
		public void PrintJobBecomesDataPatternsAndOverlays()
		{
			ProcessingConfig app = InstalledApp("demo-unique");
			string background = Path.Combine(dir, "background.ps");
			// The PDF made from this has two pages: "Backdrop" on the first and an empty second
			// page.
			File.WriteAllText(background, "%!PS\n/Helvetica findfont 20 scalefont setfont 72 700 moveto (Backdrop) show showpage\nshowpage\n");
			PdfUtils.PS2Pdf(background, background + ".pdf", "");
			// The settings give NumCopies 2 to the pre-processor and Duplex and PaperPrintCodeSize
			// to the generator. The layout adds a five-box Zip widget and puts the PDF as page 2's
			// background. The data elements after settings become the prepop values.
			ProcessingJob job = NewJob(app, "<root><settings xmlns='http://www.velrimex.se/printprocessor'><processors>" +
				"<object ref='psGenPreProcessor'><propertymapping name='NumCopies' value='2'/></object>" +
				"<object ref='psGenerator'><propertymapping name='Duplex' value='True'/><property name='PaperPrintCodeSize' value='6.5'/></object>" +
				"</processors><layout><Widget type='boxed' name='Zip' top='350' left='60' width='250' height='40' page='1' boxes='5' font='Helvetica' fontSize='12' prepop='true'/>" +
				"<Background page='2' ref='" + background + ".pdf' type='application/pdf'/></layout></settings>" +
				"<CustomerName>Anna</CustomerName><Agree>yes</Agree><Zip>41301</Zip></root>");
			IProcessor preProcessor = (IProcessor)app.Processors[0];
			IProcessor generator = (IProcessor)app.Processors[1];

			preProcessor.Process(job);
			Assert.Equal(ProcessingJob.JobStatus.NEW, job.Status);
			Assert.Equal("Anna", job.PrepopDocuments[0].GetValue("CustomerName"));
			Assert.Equal(2, job.NumCopies);
			// Two copies give two pattern ids.
			Assert.Equal(2, job.PatternIds.Length);
			Assert.NotNull(job.FormConfig.GetWidget("Zip"));
			string[] backgrounds = job.GetStringArrayProperty("BackgroundEpsFiles");
			// Page 1 keeps the app's own background.1.eps, while page 2's EPS is made from the
			// PDF's first page, which holds "Backdrop".
			Assert.EndsWith("background.1.eps", backgrounds[0]);
			Assert.StartsWith("%!PS-Adobe-3.0 EPSF", File.ReadAllText(backgrounds[1]));
			Assert.Contains("Backdrop", Joined(PageText(backgrounds[1])));

			generator.Process(job);
			Assert.True(job.Duplex);
			// One overlay set per pattern, and each set has one file per layout page.
			Assert.Equal(2, job.OverlayFiles.Count);
			string[] pages = job.GetOverlayFiles(job.PatternIds[1]);
			Assert.Equal(2, pages.Length);
			string text = PageText(pages[0]);
			Assert.Contains("Anna", Joined(text));
			Assert.Matches("c=\"x\"", text);
			// Captures each digit's left edge, the first number in its bbox, along with the digit
			// itself.
			MatchCollection zip = Regex.Matches(text, "<char bbox=\"([0-9.]+) [^\"]*\" c=\"([0-9])\"");
			Assert.Equal(5, zip.Count);
			Assert.Equal("4", zip[0].Groups[2].Value);
			// The five digits of "41301" appear in box order.
			Assert.Equal("1", zip[4].Groups[2].Value);
			// Boxes 250 wide split five ways put neighbouring digits more than 30 apart; 12-point
			// text set normally would sit much closer.
			Assert.True(double.Parse(zip[1].Groups[1].Value) - double.Parse(zip[0].Groups[1].Value) > 30);

			// The generator still ends in RETRY_LATER with no PrintPsFile, because the licence is
			// refused, even though the overlays above were already written.
			Assert.Equal(ProcessingJob.JobStatus.RETRY_LATER, job.Status);
			Assert.False(job.HasProperty("PrintPsFile"));

			// A retry runs the steps again, the layout's new widget included.
			job.Status = ProcessingJob.JobStatus.NEW;
			preProcessor.Process(job);
			Assert.Equal(ProcessingJob.JobStatus.NEW, job.Status);
		}

		[Fact]
		public void MissingBackgroundFailsTheJob()
		{
			ProcessingConfig app = InstalledApp("demo-unique");
			ProcessingJob job = NewJob(app, "<root><settings xmlns='http://www.velrimex.se/printprocessor'><layout>" +
				"<Background page='2' ref='" + Path.Combine(dir, "none.pdf") + "' type='application/pdf'/></layout></settings></root>");
			((IProcessor)app.Processors[0]).Process(job);
			// A missing background file fails the job before any pattern ids are assigned.
			Assert.Equal(ProcessingJob.JobStatus.FAILURE, job.Status);
			Assert.Null(job.PatternIds);
		}

		[Fact]
		public void LayoutWithFewerPagesKeepsTheFirstBackgrounds()
		{
			ProcessingConfig app = InstalledApp("demo-unique");
			ProcessingJob job = NewJob(app, "<root><settings xmlns='http://www.velrimex.se/printprocessor'><layout><Pages>1</Pages></layout></settings>" +
				"<CustomerName>Anna</CustomerName></root>");
			((IProcessor)app.Processors[0]).Process(job);
			Assert.Equal(ProcessingJob.JobStatus.NEW, job.Status);
			string[] backgrounds = job.GetStringArrayProperty("BackgroundEpsFiles");
			// With Pages set to 1 only the first background remains, the app's own
			// background.1.eps.
			Assert.Single(backgrounds);
			Assert.EndsWith("background.1.eps", backgrounds[0]);
		}

		[Fact]
		public void SameNameInTwoBranchesKeepsTheLastValue()
		{
			ProcessingConfig app = InstalledApp("demo-unique");
			ProcessingJob job = NewJob(app, "<root><Customer><Name>Anna</Name></Customer><Agent><Name>Bertil</Name></Agent></root>");
			((IProcessor)app.Processors[0]).Process(job);
			Assert.Equal(ProcessingJob.JobStatus.NEW, job.Status);
			// Values are keyed by element name alone across branches, so the later <Name>
			// overwrites the earlier one.
			Assert.Equal("Bertil", job.PrepopDocuments[0].GetValue("Name"));
		}

		[Fact]
		public void CopiesOfSeveralDocumentsFailTheJob()
		{
			ProcessingConfig app = InstalledApp("demo-unique");
			ProcessingJob job = NewJob(app, "<root><prepopdocument><CustomerName>Anna</CustomerName></prepopdocument>" +
				"<prepopdocument><CustomerName>Bertil</CustomerName></prepopdocument></root>");
			job.SetProperty("NumCopies", "2");
			((IProcessor)app.Processors[0]).Process(job);
			// Two prepop documents with NumCopies 2 are refused as a combination, again before
			// pattern ids exist.
			Assert.Equal(ProcessingJob.JobStatus.FAILURE, job.Status);
			Assert.Null(job.PatternIds);
		}

		[Fact]
		public void FailedOverlayLeavesItsPdfClosed()
		{
			ProcessingConfig app = InstalledApp("demo-unique");
			ProcessingJob job = NewJob(app, "<root><settings xmlns='http://www.velrimex.se/printprocessor'><layout>" +
				"<Widget type='textfield' name='Zip' top='350' left='60' width='250' height='40' page='1' font='Helvetica' fontSize='12' fontStyle='heavy' prepop='true'/>" +
				"</layout></settings><Zip>41301</Zip></root>");
			((IProcessor)app.Processors[0]).Process(job);
			((IProcessor)app.Processors[1]).Process(job);
			// The fontStyle 'heavy' widget is what differs from the working layout, and here the
			// job ends in RETRY_LATER.
			Assert.Equal(ProcessingJob.JobStatus.RETRY_LATER, job.Status);
			string overlay = Assert.Single(Directory.GetFiles(Path.Combine(dir, "tmp"), "*-overlay.pdf"));
			// Opening the overlay with FileShare.None succeeds only if no handle to it is still
			// open.
			File.Open(overlay, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
		}

		[Fact]
		public void EachDocumentGetsItsPatternAndTheConfiguredDataMap()
		{
			// Rewrites the working copy of common.xml before InstalledApp reads it. "$1" keeps the
			// matched opening tag and inserts the JobDataMapClass property right after it.
			File.WriteAllText("common.xml", Regex.Replace(File.ReadAllText("common.xml"), "(id=\"psGenPreProcessorImpl\"[^>]*>)",
				"$1<property name=\"JobDataMapClass\" value=\"Lantaria.Pod.PreProcessor.Norravik.NorravikE4JobDataMap\" />"));
			ProcessingConfig app = InstalledApp("demo-unique");
			ProcessingJob job = NewJob(app, "<root><settings xmlns='http://www.velrimex.se/printprocessor'><layout>" +
				"<Widget type='textfield' name='CounterID_1' top='450' left='60' width='300' height='40' page='1' font='Helvetica' fontSize='12' prepop='true'/>" +
				"</layout></settings>" +
				"<prepopdocument><CustomerName>Anna</CustomerName><SysNumber_1>S7</SysNumber_1><CounterType_1>Water</CounterType_1></prepopdocument>" +
				"<prepopdocument><CustomerName>Bertil</CustomerName><SysNumber_1>S8</SysNumber_1><CounterType_1>Heat</CounterType_1></prepopdocument></root>");
			((IProcessor)app.Processors[0]).Process(job);
			// Two prepop documents give two pattern ids without any NumCopies setting.
			Assert.Equal(2, job.PatternIds.Length);
			Assert.Equal("Bertil", job.PrepopDocuments[1].GetValue("CustomerName"));

			((IProcessor)app.Processors[1]).Process(job);
			string second = Joined(PageText(job.GetOverlayFile(job.PatternIds[1], 0)));
			Assert.Contains("Bertil", second);
			// The configured data map fills CounterID_1 from SysNumber_1 and CounterType_1, joined
			// with a colon.
			Assert.Contains("S8:Heat", second);
		}

		[Fact]
		public void RefusedLicenceRetriesUntilTheJobFails()
		{
			ProcessingConfig app = InstalledApp("demo-unique");
			// The form's licence file is replaced with an empty license element, which the library
			// refuses.
			File.WriteAllText(Path.Combine(dir, "apps", "demo-unique", "form.oal"), "<license/>");
			Spring.Context.Support.XmlApplicationContext service = ServiceContext();
			((ProcessingJobManagerFsImpl)service.GetObject("jobManager")).RetryInterval = 0;
			ProcessingDirector director = ProcessingDirector.Startup((ProcessingDirector)service.GetObject("director"));
			try
			{
				Drop(Path.Combine("apps", "demo-unique", "inbox"), "job.xml", "<root><CustomerName>Anna</CustomerName></root>");
				string failed = Path.Combine(dir, "jobs", "failed", "1_demo-unique.pji");
				WaitFor(failed);
				System.Threading.Thread.Sleep(200);
				// The first line of the failed job file parses back into a job that was retried
				// three times before it failed.
				Assert.Equal(3, new ProcessingJob(File.ReadAllLines(failed)[0], Log).RetryCount);
			}
			finally
			{
				// Shutdown is in finally so the director is stopped even when the wait or an
				// assertion fails.
				director.Shutdown();
			}
		}
	}
}
