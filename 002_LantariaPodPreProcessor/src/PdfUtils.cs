using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// PDF and PostScript conversions. The conversions run Ghostscript (gs, ps2pdf, pdf2ps must be
	/// on the PATH); merging and concatenating use iTextSharp. Every method throws on failure.
	/// </summary>
	internal static class PdfUtils
	{
		private const string GS = "gs";
		private const string PS2PDF = "ps2pdf";
		private const string PDF2PS = "pdf2ps";

		private const string GS_BATCH = "-q -dSAFER -dBATCH -dNOPAUSE";

		/// <summary>
		/// Converts a whole PDF to PostScript with pdf2ps.
		/// </summary>
		public static void PdfToPS(string pdfFile, string psFile)
		{
			Run(PDF2PS, Quote(pdfFile) + " " + Quote(psFile), psFile);
		}

		/// <summary>
		/// Converts one page of a PDF (numbered from 1) to EPS.
		/// </summary>
		public static void PdfToPS(string pdfFile, string epsFile, int page)
		{
			PdfPageToEps(pdfFile, epsFile, page);
		}

		/// <summary>
		/// Converts a whole PDF to (level 2) PostScript with Ghostscript's ps2write device.
		/// </summary>
		public static void PdfToPS2PS(string pdfFile, string psFile)
		{
			Run(GS, GS_BATCH + " -sDEVICE=ps2write -sOutputFile=" + Quote(psFile) + " " + Quote(pdfFile), psFile);
		}

		/// <summary>
		/// Converts one page of a PDF (numbered from 1) to EPS.
		/// </summary>
		public static void PdfToPS2PS(string pdfFile, string epsFile, int page)
		{
			PdfPageToEps(pdfFile, epsFile, page);
		}

		/// <summary>
		/// Converts PostScript to PDF with ps2pdf. The options (such as -dPDFSETTINGS=/prepress) are
		/// put on the command line as they are. A ps2pdf that can't be started gives a
		/// Win32Exception (NativeErrorCode 2: not found, 5: access denied).
		/// </summary>
		public static void PS2Pdf(string psFile, string pdfFile, string options)
		{
			string args = Quote(psFile) + " " + Quote(pdfFile);
			if (options != null && options.Trim().Length > 0)
			{
				args = options.Trim() + " " + args;
			}
			Run(PS2PDF, args, pdfFile);
		}

		/// <summary>
		/// Makes one PDF from EPS files, one page per file, each page the size of its bounding box.
		/// Pages are not turned to follow the text (pdfwrite's default), so they stay as drawn.
		/// </summary>
		public static void Eps2Pdf(string[] epsFiles, string pdfFile)
		{
			if (epsFiles == null || epsFiles.Length == 0)
			{
				throw new ArgumentException("No EPS files to convert to " + pdfFile);
			}
			StringBuilder args = new StringBuilder(GS_BATCH + " -sDEVICE=pdfwrite -dEPSCrop -dAutoRotatePages=/None -sOutputFile=" + Quote(pdfFile));
			foreach (string eps in epsFiles)
			{
				if (!File.Exists(eps))
				{
					throw new FileNotFoundException("EPS file not found: " + eps, eps);
				}
				args.Append(" ").Append(Quote(eps));
			}
			Run(GS, args.ToString(), pdfFile);
		}

		/// <summary>
		/// Stamps page i of the foreground PDF over page i of the background PDF. Background pages
		/// beyond the foreground's last page are kept as they are; foreground pages beyond the
		/// background's last page are an error.
		/// </summary>
		public static void PdfMergeFiles(string backgroundPdf, string foregroundPdf, string outputPdf)
		{
			PdfReader background = new PdfReader(backgroundPdf);
			PdfReader foreground = new PdfReader(foregroundPdf);
			try
			{
				if (foreground.NumberOfPages > background.NumberOfPages)
				{
					throw new Exception("Foreground " + foregroundPdf + " has " + foreground.NumberOfPages
						+ " pages, background " + backgroundPdf + " only " + background.NumberOfPages);
				}
				using (FileStream output = new FileStream(outputPdf, FileMode.Create, FileAccess.Write))
				{
					PdfStamper stamper = new PdfStamper(background, output);
					for (int i = 1; i <= foreground.NumberOfPages; i++)
					{
						PdfImportedPage page = stamper.GetImportedPage(foreground, i);
						stamper.GetOverContent(i).AddTemplate(page, 0, 0);
					}
					stamper.Close();
				}
			}
			finally
			{
				foreground.Close();
				background.Close();
			}
		}

		/// <summary>
		/// Writes the pages of all input PDFs, in order, into one PDF.
		/// </summary>
		public static void ConcatenatePdfFiles(List<string> pdfFiles, string outputPdf)
		{
			if (pdfFiles == null || pdfFiles.Count == 0)
			{
				throw new ArgumentException("No PDF files to concatenate into " + outputPdf);
			}
			using (FileStream output = new FileStream(outputPdf, FileMode.Create, FileAccess.Write))
			{
				Document document = new Document();
				PdfCopy copy = new PdfCopy(document, output);
				document.Open();
				foreach (string pdfFile in pdfFiles)
				{
					PdfReader reader = new PdfReader(pdfFile);
					for (int i = 1; i <= reader.NumberOfPages; i++)
					{
						copy.AddPage(copy.GetImportedPage(reader, i));
					}
					copy.FreeReader(reader);
					reader.Close();
				}
				document.Close();
			}
		}

		/// <summary>
		/// One page as EPS through eps2write. eps2write sets the bounding box to the marks on the
		/// page, and the callers place an EPS by its bounding box (as a background, or scaled onto
		/// the page, or cropped with -dEPSCrop), so the box is set to the whole page instead; the
		/// drawing keeps its page coordinates, so nothing moves.
		/// </summary>
		private static void PdfPageToEps(string pdfFile, string epsFile, int page)
		{
			Rectangle size;
			PdfReader reader = new PdfReader(pdfFile);
			try
			{
				if (page < 1 || page > reader.NumberOfPages)
				{
					throw new ArgumentOutOfRangeException("page", page, pdfFile + " has " + reader.NumberOfPages + " pages");
				}
				size = reader.GetPageSizeWithRotation(page);
			}
			finally
			{
				reader.Close();
			}

			Run(GS, GS_BATCH + " -sDEVICE=eps2write -dFirstPage=" + page + " -dLastPage=" + page
				+ " -sOutputFile=" + Quote(epsFile) + " " + Quote(pdfFile), epsFile);

			// Latin-1 keeps every byte as it is (the EPS may hold binary data).
			Encoding latin1 = Encoding.GetEncoding("ISO-8859-1");
			string eps = File.ReadAllText(epsFile, latin1);
			int endComments = eps.IndexOf("%%EndComments");
			if (endComments < 0)
			{
				throw new Exception("No %%EndComments in " + epsFile);
			}
			CultureInfo inv = CultureInfo.InvariantCulture;
			string header = eps.Substring(0, endComments);
			header = Regex.Replace(header, @"^%%BoundingBox:.*$", "%%BoundingBox: 0 0 "
				+ Math.Round(size.Width).ToString(inv) + " " + Math.Round(size.Height).ToString(inv), RegexOptions.Multiline);
			header = Regex.Replace(header, @"^%%HiResBoundingBox:.*$", "%%HiResBoundingBox: 0 0 "
				+ size.Width.ToString("0.00", inv) + " " + size.Height.ToString("0.00", inv), RegexOptions.Multiline);
			File.WriteAllText(epsFile, header + eps.Substring(endComments), latin1);
		}

		/// <summary>
		/// Runs a program, waits for it, and throws when it fails or leaves no output file.
		/// </summary>
		private static void Run(string program, string arguments, string outputFile)
		{
			if (File.Exists(outputFile))
			{
				File.Delete(outputFile);
			}

			ProcessStartInfo psi = new ProcessStartInfo(program, arguments);
			psi.UseShellExecute = false;
			psi.CreateNoWindow = true;
			psi.RedirectStandardOutput = true;
			psi.RedirectStandardError = true;

			string stdout;
			string stderr;
			int exitCode;
			using (Process process = Process.Start(psi))
			{
				Task<string> errorTask = process.StandardError.ReadToEndAsync();
				stdout = process.StandardOutput.ReadToEnd();
				stderr = errorTask.Result;
				process.WaitForExit();
				exitCode = process.ExitCode;
			}

			string problem = null;
			if (exitCode != 0)
			{
				problem = " failed with exit code " + exitCode + ": ";
			}
			else if (!File.Exists(outputFile) || new FileInfo(outputFile).Length == 0)
			{
				problem = " produced no output file " + outputFile + ": ";
			}
			if (problem != null)
			{
				// A half-written output must not pass for a result later.
				if (File.Exists(outputFile))
				{
					File.Delete(outputFile);
				}
				throw new Exception(program + " " + arguments + problem + (stderr.Trim() + " " + stdout.Trim()).Trim());
			}
		}

		/// <summary>
		/// Quotes one command-line argument the way the C runtime and Mono split it again. Always
		/// quoted: Mono reads an unquoted backslash as an escape and drops it.
		/// </summary>
		private static string Quote(string arg)
		{
			StringBuilder sb = new StringBuilder("\"");
			int backslashes = 0;
			foreach (char c in arg)
			{
				if (c == '\\')
				{
					backslashes++;
					continue;
				}
				if (c == '"')
				{
					sb.Append('\\', backslashes * 2 + 1);
				}
				else
				{
					sb.Append('\\', backslashes);
				}
				backslashes = 0;
				sb.Append(c);
			}
			sb.Append('\\', backslashes * 2);
			sb.Append('"');
			return sb.ToString();
		}
	}
}
