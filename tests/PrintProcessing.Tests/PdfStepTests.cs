/*
 * Checks PdfUtils' PostScript, PDF and EPS conversions by reading their outputs back with
 * iTextSharp, then runs the converter, saver and mover steps on job properties. Pdf writes one A5
 * page per text with iTextSharp, so the text stays searchable in the content streams. Read and
 * Pages report the page count and the last page's rounded size. PageContent gathers a page's
 * content together with its form XObjects, which is where stamped content ends up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Lantaria.Pod.PreProcessor;
using Spring.Context.Support;
using Xunit;

namespace PrintProcessing.Tests
{
	/// <summary>
	/// PdfUtils' conversions checked on their outputs, and the steps that convert, save and move
	/// the job's files. The agents' error paths run in ServiceTests.JobsRunToSuccessFailureAndRetry.
	/// </summary>
	public class PdfStepTests : ServiceFolder
	{
		/// <summary>
		/// Sets a 420x595-point page, and each showpage ends a page, so this makes two pages.
		/// </summary>
		private const string TwoPagesPs = "%!PS\n<< /PageSize [420 595] >> setpagedevice\n"
			+ "/Helvetica findfont 24 scalefont setfont\n"
			+ "72 500 moveto (Page one) show showpage\n72 500 moveto (Page two) show showpage\n";

		private string Write(string name, string text)
		{
			string file = Path.Combine(dir, name);
			File.WriteAllText(file, text);
			return file;
		}

		/// <summary>One A5 page per text, written by iTextSharp (its text stays readable in the content).</summary>
		private string Pdf(string name, params string[] pages)
		{
			string file = Path.Combine(dir, name);
			Document doc = new Document(PageSize.A5);
			PdfWriter.GetInstance(doc, new FileStream(file, FileMode.Create));
			doc.Open();
			foreach (string text in pages)
			{
				doc.NewPage();
				doc.Add(new Paragraph(text));
			}
			doc.Close();
			return file;
		}

		/// <summary>
		/// The size is taken from the last page only and formatted as "WxH" after rounding. The
		/// caller owns the returned reader and must close it.
		/// </summary>
		private static PdfReader Read(string pdf, out int pages, out string size)
		{
			PdfReader reader = new PdfReader(pdf);
			pages = reader.NumberOfPages;
			Rectangle box = reader.GetPageSize(pages);
			size = Math.Round(box.Width) + "x" + Math.Round(box.Height);
			return reader;
		}

		private static int Pages(string pdf)
		{
			int pages;
			string size;
			Read(pdf, out pages, out size).Close();
			return pages;
		}

		/// <summary>A page's content with its form XObjects, where a stamped page is drawn.</summary>
		private static string PageContent(string pdf, int page)
		{
			PdfReader reader = new PdfReader(pdf);
			// ASCII decoding is enough here, because the operators and the paragraph text
			// iTextSharp writes in these tests are plain ASCII.
			StringBuilder sb = new StringBuilder(Encoding.ASCII.GetString(reader.GetPageContent(page)));
			PdfDictionary forms = reader.GetPageN(page).GetAsDict(PdfName.Resources).GetAsDict(PdfName.Xobject);
			// A page with no XObject dictionary yields an empty name list instead of a null
			// dereference.
			foreach (PdfName name in forms == null ? new PdfName[0] : forms.Keys.ToArray())
			{
				// Each form XObject's decoded stream is appended, so text drawn through a stamped
				// page can be searched like direct content.
				sb.Append(Encoding.ASCII.GetString(PdfReader.GetStreamBytes((PrStream)PdfReader.GetPdfObject(forms.Get(name)))));
			}
			reader.Close();
			return sb.ToString();
		}

		[Fact]
		public void ConversionsBetweenPsPdfAndEps()
		{
			string pdf = Path.Combine(dir, "two.pdf");
			// No extra options are passed. The two pages and their 420x595 size must survive the
			// conversion.
			PdfUtils.PS2Pdf(Write("two.ps", TwoPagesPs), pdf, null);
			int pages;
			string size;
			Read(pdf, out pages, out size).Close();
			Assert.Equal("2 420x595", pages + " " + size);

			string eps1 = Path.Combine(dir, "p1.eps"), eps2 = Path.Combine(dir, "p2.eps");
			// The third argument picks a single page, so each EPS holds one page, and the bounding
			// box at 346 equals that page's size.
			PdfUtils.PdfToPS2PS(pdf, eps1, 1);
			PdfUtils.PdfToPS2PS(pdf, eps2, 2);
			string eps = File.ReadAllText(eps2);
			Assert.StartsWith("%!PS-Adobe-3.0 EPSF-3.0", eps);
			Assert.Contains("%%BoundingBox: 0 0 420 595\n", eps);

			string back = Path.Combine(dir, "back.pdf");
			// EPS files are joined into one PDF, one page each, in array order.
			PdfUtils.Eps2Pdf(new string[] { eps1, eps2 }, back);
			Read(back, out pages, out size).Close();
			Assert.Equal("2 420x595", pages + " " + size);
			// One missing input fails the whole call with FileNotFoundException.
			Assert.Throws<FileNotFoundException>(() => PdfUtils.Eps2Pdf(new string[] { eps1, Path.Combine(dir, "none.eps") }, back));
		}

		[Fact]
		public void MergeStampsPageByPageAndConcatenateKeepsOrder()
		{
			string bg = Pdf("bg.pdf", "Background one", "Background two");
			string fg = Pdf("fg.pdf", "Overlay");
			string merged = Path.Combine(dir, "merged.pdf");
			// The first argument is the background. Foreground page 1 is stamped onto background
			// page 1 only, so page 2 keeps just its own text.
			PdfUtils.PdfMergeFiles(bg, fg, merged);
			Assert.Equal(2, Pages(merged));
			Assert.Contains("(Background one)", PageContent(merged, 1));
			Assert.Contains("(Overlay)", PageContent(merged, 1));
			Assert.DoesNotContain("(Overlay)", PageContent(merged, 2));
			// With the arguments swapped, the one-page file is the background under a two-page
			// overlay. This throws exactly Exception, since Assert.Throws does not accept
			// subclasses.
			Assert.Throws<Exception>(() => PdfUtils.PdfMergeFiles(fg, bg, merged));

			string joined = Path.Combine(dir, "joined.pdf");
			// Concatenation keeps list order: bg's two pages, then fg's page as page 3.
			PdfUtils.ConcatenatePdfFiles(new List<string> { bg, fg }, joined);
			Assert.Equal(3, Pages(joined));
			Assert.Contains("(Overlay)", PageContent(joined, 3));
		}

		[Fact]
		public void ShippedStepsConvertThePrintPsFileAndSaveThePdf()
		{
			XmlApplicationContext common = new XmlApplicationContext("common.xml", "default.xml");
			((Ps2PdfConverter)common.GetObject("ps2pdfConverterImpl")).Ps2PdfOptions = "-dFIXEDMEDIA -sPAPERSIZE=a4";
			// The processors of the "default" app config are each a ForwardingProcessor and are
			// picked out by Id.
			IList<ForwardingProcessor> steps = ((ProcessingConfig)common.GetObject("default")).Processors.Cast<ForwardingProcessor>().ToList();
			ProcessingJob job = new ProcessingJob(1, "default", Log);
			job.SetProperty("PrintPsFile", Write("job.ps", TwoPagesPs));
			job.SetProperty("DestinationFile", Path.Combine(dir, "out.pdf"));
			steps.First(s => s.Id == "ps2pdfConverter").Process(job);
			// pdfSaver runs second because it saves the PdfFile that the converter sets.
			steps.First(s => s.Id == "pdfSaver").Process(job);

			Assert.Equal(ProcessingJob.JobStatus.NEW, job.Status);
			// The converted PDF is written under the tmp directory inside dir, not next to the
			// input.
			Assert.StartsWith(Path.Combine(dir, "tmp"), job.GetStringProperty("PdfFile"));
			int pages;
			string size;
			Read(Path.Combine(dir, "out.pdf"), out pages, out size).Close();
			Assert.Equal("2 595x842", pages + " " + size);
		}

		[Fact]
		public void Ps2PdfFailsOnAMissingPsAndSkipsAPdfMadeEarlier()
		{
			Ps2PdfConverter converter = new Ps2PdfConverter { Logger = Log, TmpFileService = new TempFileService { Logger = Log, TempDirectory = "tmp" } };
			ProcessingJob job = new ProcessingJob(1, "app", Log);
			job.SetProperty("FileToConvertToPdf", Path.Combine(dir, "missing.ps"));
			converter.Process(job);
			Assert.Equal(ProcessingJob.JobStatus.FAILURE, job.Status);
			// A missing PostScript file fails the step and leaves no PdfFile.
			Assert.False(job.HasProperty("PdfFile"));

			ProcessingJob neo = new ProcessingJob(2, "app", Log);
			neo.SetProperty("FileToConvertToPdf", Path.Combine(dir, "missing.ps"));
			neo.SetProperty("PdfFile", Write("made.pdf", "%PDF"));
			// PdfFile is already set, so the converter skips the conversion. The status stays NEW
			// and the property is untouched even though the input is missing.
			converter.Process(neo);
			Assert.Equal(ProcessingJob.JobStatus.NEW, neo.Status);
			Assert.Equal(Path.Combine(dir, "made.pdf"), neo.GetStringProperty("PdfFile"));
		}

		[Fact]
		public void MoveAgentReplacesTheFileInDestinationDir()
		{
			// The trailing separator is needed because the test builds paths by plain
			// concatenation with outDir.
			string outDir = Path.Combine(dir, "out") + Path.DirectorySeparatorChar;
			Directory.CreateDirectory(outDir);
			File.WriteAllText(outDir + "result.pdf", "old");
			ProcessingJob job = new ProcessingJob(1, "app", Log);
			job.SetProperty("FileToSave", Write("tmp.pdf", "new"));
			job.SetProperty("DestinationFile", "result.pdf");
			// The move overwrites the existing result.pdf and removes the source file.
			new FileMoveAgent { Logger = Log, DestinationDir = outDir }.Process(job);
			Assert.Equal(ProcessingJob.JobStatus.NEW, job.Status);
			Assert.Equal("new", File.ReadAllText(outDir + "result.pdf"));
			Assert.False(File.Exists(Path.Combine(dir, "tmp.pdf")));
		}

		/// <summary>Whether DestinationDir applies depends on the destination alone, not on the source.</summary>
		[Fact]
		public void SaveAgentPutsARelativeDestinationInDestinationDir()
		{
			string outDir = Path.Combine(dir, "out") + Path.DirectorySeparatorChar;
			Directory.CreateDirectory(outDir);
			FileSaveAgent saver = new FileSaveAgent { Logger = Log, DestinationDir = outDir };
			ProcessingJob job = new ProcessingJob(1, "app", Log);
			job.SetProperty("FileToSave", Write("a.pdf", "a"));
			job.SetProperty("DestinationFile", "x|y.pdf");
			saver.Process(job);
			// The "|" in the destination name is written as "_".
			Assert.Equal("a", File.ReadAllText(outDir + "x_y.pdf"));

			job.SetProperty("FileToSave", "a.pdf");
			// An absolute destination is used as given, with no DestinationDir prefix.
			job.SetProperty("DestinationFile", Path.Combine(dir, "b.pdf"));
			saver.Process(job);
			Assert.Equal(ProcessingJob.JobStatus.NEW, job.Status);
			Assert.Equal("a", File.ReadAllText(Path.Combine(dir, "b.pdf")));
		}
	}
}
