/*
 * Runs the PDF merge, FontBBox patch and ISO-Latin re-encoding steps, plus PsDoctor's PostScript
 * edits, on small files written under dir. Run wraps a step in a ForwardingProcessor whose
 * PropertyMapping, as in "PdfFile:PdfToPatch", copies a job property into the name the step reads;
 * several mappings are joined by "|". Results come back as job properties such as PdfMergedFile or
 * PatchedPdf, and status NEW means a step succeeded. Byte comparisons go through Latin-1, so each
 * test character is exactly one byte.
 */
using System.IO;
using System.Text;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Lantaria.Pod.PreProcessor;
using Xunit;

namespace PrintProcessing.Tests
{
	/// <summary>
	/// The merging and patching steps, each wrapped in a forwarding step as an app config joins it.
	/// </summary>
	public class PatchStepTests : ServiceFolder
	{
		/// <summary>
		/// ISO-8859-1 maps every one of its 256 characters to a single byte, so the encode/decode
		/// round trips in these tests are exact.
		/// </summary>
		private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

		private ProcessingJob Run(IProcessor step, string mapping, string property, string value)
		{
			ProcessingJob job = new ProcessingJob(1, "app", Log);
			job.SetProperty(property, value);
			new ForwardingProcessor { Logger = Log, Id = "step", PropertyMapping = mapping, Processor = step }.Process(job);
			return job;
		}

		private TempFileService Tmp()
		{
			return new TempFileService { Logger = Log, TempDirectory = "tmp" };
		}

		private string Pdf(string name, int pages)
		{
			string file = Path.Combine(dir, name);
			Document doc = new Document(PageSize.A5);
			// The writer is bound to the document, and doc.Close at the end flushes the PDF and
			// closes the file stream.
			PdfWriter.GetInstance(doc, new FileStream(file, FileMode.Create));
			doc.Open();
			for (int i = 1; i <= pages; i++)
			{
				doc.NewPage();
				doc.Add(new Paragraph(name + " " + i));
			}
			doc.Close();
			return file;
		}

		[Fact]
		public void MergeStampsTheForegroundOnTheBackground()
		{
			ProcessingJob job = new ProcessingJob(1, "app", Log);
			job.SetProperty("BackgroundPdf", Pdf("bg.pdf", 2));
			job.SetProperty("PdfFile", Pdf("fg.pdf", 1));
			// The background has two pages and the foreground one. Only the foreground is mapped,
			// because BackgroundPdf is already set on the job under the name the agent reads.
			new ForwardingProcessor { Logger = Log, Id = "merge", PropertyMapping = "PdfFile:ForegroundPdf",
				Processor = new PdfMergeAgent { Logger = Log, TmpFileService = Tmp() } }.Process(job);
			Assert.Equal(ProcessingJob.JobStatus.NEW, job.Status);
			PdfReader merged = new PdfReader(job.GetStringProperty("PdfMergedFile"));
			// The merged PDF keeps the background's page count.
			Assert.Equal(2, merged.NumberOfPages);
			merged.Close();
		}

		[Fact]
		public void FontBBoxPatcherWidensEveryExactMatchInACopy()
		{
			// Only the exact text "/FontBBox[0 0 1 1]/" is rewritten, and it appears twice. "[0 0
			// 2 2]" stays unchanged, and the high bytes in the binary comment line must come
			// through as they were.
			string pdf = "%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n<</FontBBox[0 0 1 1]/FontMatrix[1 0 0 1 0 0]>>\n"
				+ "<</FontBBox[0 0 2 2]/FontBBox[0 0 1 1]/Name/F2>>\n%%EOF\n";
			string file = Path.Combine(dir, "in.pdf");
			File.WriteAllBytes(file, Latin1.GetBytes(pdf));
			ProcessingJob job = Run(new FontBBoxPatcher { Logger = Log, TmpFileService = Tmp() }, "PdfFile:PdfToPatch", "PdfFile", file);
			Assert.Equal(Latin1.GetBytes(pdf.Replace("/FontBBox[0 0 1 1]/", "/FontBBox[0 0 0.3 0.3]/")),
				File.ReadAllBytes(job.GetStringProperty("PatchedPdf")));
		}

		/// <summary>Latin-1 text, which the re-encoded fonts are there to print, keeps its bytes.</summary>
		[Fact]
		public void IsoLatinPatcherReencodesFontsBeforeTheEndOfTheProlog()
		{
			string head = "%!PS-Adobe-3.0\n%%BeginProlog\n", tail = "\n%%EndProlog\n/Helvetica findfont 20 scalefont setfont (Gr\u00fc\u00dfe fr\u00e5n \u00c5sa) show showpage\n";
			string file = Path.Combine(dir, "print.ps");
			File.WriteAllBytes(file, Latin1.GetBytes(head + tail));
			ProcessingJob job = Run(new IsoLatinPatcher { Logger = Log, TmpFileService = Tmp() }, "PrintPsFile:FileToPatch", "PrintPsFile", file);
			Assert.Equal(ProcessingJob.JobStatus.NEW, job.Status);
			// The result is read back from the input path, so this patcher rewrites the file in
			// place.
			string patched = Latin1.GetString(File.ReadAllBytes(file));
			Assert.StartsWith(head + "\r\n\r\n/Courier findfont", patched);
			// The inserted block uses CRLF line ends and sits between %%BeginProlog and
			// %%EndProlog. It starts with Courier, ends by redefining Helvetica, and includes
			// Times-Roman, while the original Latin-1 text after the prolog is unchanged.
			Assert.EndsWith("/Helvetica exch definefont pop\r\n\r\n" + tail, patched);
			Assert.Contains("/Times-Roman /FontName def", patched);
		}

		/// <summary>Latin-1 text in a form's PostScript keeps its bytes through the comment and the showpage strip.</summary>
		[Fact]
		public void PsDoctorKeepsLatin1Bytes()
		{
			string file = Path.Combine(dir, "form.ps"), commented = Path.Combine(dir, "commented.ps");
			File.WriteAllBytes(file, Latin1.GetBytes("%!PS-Adobe-3.0\n%%EndComments\n(Gr\u00fc\u00dfe) show\nshowpage\n"));
			new PsDoctor().AddComment(file, commented, "% Comment");
			new PsDoctor().StripShowPage(commented);
			Assert.Equal(Latin1.GetBytes("%!PS-Adobe-3.0\n% Comment\n%%EndComments\n(Gr\u00fc\u00dfe) show\n% I removed s h o w p a g e \n"), File.ReadAllBytes(commented));
		}

		/// <summary>A page with no translate line after its setup cannot be rotated, and both files are let go.</summary>
		[Fact]
		public void RotationThatFailsLetsItsFilesGo()
		{
			string file = Path.Combine(dir, "page.ps"), rotated = Path.Combine(dir, "rotated.ps");
			File.WriteAllText(file, "%!PS-Adobe-3.0\n%%Page: 1 1\n%%PageBoundingBox: 0 0 595 842\n%%EndPageSetup\nshowpage\n%%EOF\n");
			// The page setup is followed directly by showpage with no translate line, so Rotate
			// has nothing to rotate and throws.
			Assert.ThrowsAny<System.Exception>(() => new PsDoctor().Rotate(file, rotated));
			// Rewriting both files after the failure is the check that Rotate let go of its input
			// and output.
			File.WriteAllText(file, "");
			File.WriteAllText(rotated, "");
		}

		[Fact]
		public void AMissingInputFailsEachStep()
		{
			string none = Path.Combine(dir, "none.pdf");
			// The same missing file feeds both merge inputs, so either input fails the step.
			ProcessingJob merge = Run(new PdfMergeAgent { Logger = Log, TmpFileService = Tmp() }, "PdfFile:ForegroundPdf|PdfFile:BackgroundPdf", "PdfFile", none);
			Assert.Equal(ProcessingJob.JobStatus.FAILURE, merge.Status);
			// A failed step must not leave its output property behind for later steps to pick up.
			Assert.False(merge.HasProperty("PdfMergedFile"));

			ProcessingJob bbox = Run(new FontBBoxPatcher { Logger = Log, TmpFileService = Tmp() }, "PdfFile:PdfToPatch", "PdfFile", none);
			Assert.Equal(ProcessingJob.JobStatus.FAILURE, bbox.Status);
			Assert.False(bbox.HasProperty("PatchedPdf"));

			Assert.Equal(ProcessingJob.JobStatus.FAILURE, Run(new IsoLatinPatcher { Logger = Log }, "PdfFile:FileToPatch", "PdfFile", none).Status);
		}
	}
}
