/*
 * Builds a printable PostScript file for a job whose pages carry a licensed pattern. CreatePs
 * converts the background EPS files to one PDF. For each pattern ID it may merge that ID's overlay
 * PDF, then stamps the pattern through NCodeLib, using a license fetched from the pattern manager
 * when the license folder lacks one covering the ID. CreatePs stores the license folder in a field
 * that the private helpers read, so they work only after CreatePs has set it. When there are
 * several page PDFs they are concatenated; the result is recorded as PdfFile and converted to
 * PostScript.
 */
using System;
using System.Collections;
using System.IO;
using log4net;
using System.Collections.Generic;
using System.Xml;
using NCodeLibWrapper;
using System.Globalization;

namespace Lantaria.Pod.PreProcessor
{
	class NeoPsGenerator
	{
		private ILog logger;
		private TempFileService tempFileService;
		private IPatternManager patMgr;
		private bool debugMode;
		private string strLicenseDir;
		private Hashtable lastUsedLicenseTable = new Hashtable();
		private CultureInfo cultureInfo = new CultureInfo("en-US");

		public NeoPsGenerator(ILog log, TempFileService tmp, IPatternManager pMgr, bool debug)
		{
			this.logger = log;
			this.tempFileService = tmp;
			this.patMgr = pMgr;
			this.debugMode = debug;
		}

		public void CreatePs(ProcessingJob job, string outputPostScriptFile)
		{
			string[] patternIds = job.PatternIds;
			string appFolder = job.GetStringProperty("ApplicationDirectory");

			// Merge backgroundEps to PDf
			string backgroundPDF = tempFileService.AllocateFile(job.JobId, job.ConfigName, ".pdf");

			strLicenseDir = job.GetStringProperty("LicenseFolder");
						
			string[] backgroundEpsFiles = job.GetStringArrayProperty("BackgroundEpsFiles");
			PdfUtils.Eps2Pdf(backgroundEpsFiles, backgroundPDF);

			List<string> finalPatternFiles = new List<string>();
			// Add license to Background PDF to produce page of the final pattern PDF.
			for (int i = 0; i < patternIds.Length; i++)
			{
				string pId = patternIds[i];
				logger.Debug("patternId: " + pId);
				// Each ID gets its own temp file named by its index. The list keeps PatternIds
				// order, which sets the page order of the concatenation.
				string finalPatternFile = tempFileService.AllocateFile(job.JobId, job.ConfigName, "_form_" + i + "_with_pattern.pdf");

				// Add overlay in (ple)pdf-format to backgroundPDF
				if (job.OverlayPdfFiles.Contains(pId))
				{
					string backgroundWithOverlay = tempFileService.AllocateFile(job.JobId, job.ConfigName, "_form_" + i + "_background.pdf");

					// Add overlay to backgroundPDF
					String pdfFileWithOverlay = (String)job.OverlayPdfFiles[pId];
					// The overlay for this ID is merged into a per-form copy, so the plain
					// background stays unchanged for IDs without an overlay.
					PdfUtils.PdfMergeFiles(backgroundPDF, pdfFileWithOverlay, backgroundWithOverlay);

					// Add pattern to backgroundPDF+overlay
					AddPatternToPDF(job, finalPatternFile, backgroundWithOverlay, pId);
				}
				else
					AddPatternToPDF(job, finalPatternFile, backgroundPDF, pId);

				finalPatternFiles.Add(finalPatternFile);
			}

			string finalPdfFile;
			// A single page is used as it is; with no pattern IDs the list is empty and the [0]
			// lookup below throws ArgumentOutOfRangeException.
			if (finalPatternFiles.Count > 1)
			{
				string concatenatedFile = tempFileService.AllocateFile(job.JobId, job.ConfigName, "_concatenated.pdf");
				PdfUtils.ConcatenatePdfFiles(finalPatternFiles, concatenatedFile);
				finalPdfFile = concatenatedFile;
			}
			else
			{
				finalPdfFile = finalPatternFiles[0];
			}
			
			// PdfFile is set before the PostScript conversion, so a Ps2PdfConverter run on this
			// job would find the file on disk and skip its own conversion.
			job.SetProperty("PdfFile", finalPdfFile);

			// Produce PS with license				
			logger.Info("PsGenerator::CreateNeoPs, Starting converting pattern PDF to PS..");

			PdfUtils.PdfToPS(finalPdfFile, outputPostScriptFile);
	
			logger.Info("PsGenerator::CreateNeoPs, done");
				
		}

		private void AddPatternToPDF(ProcessingJob job, string outputFileName, string backgroundPDF, string patternId)
		{
			string paramRetVal = "";
			string licenseName = GetLicenseZipFile(job, patternId);
			logger.Debug("zipfile:"+licenseName);
			
			// The archive is unpacked into the license folder, where the next lines read
			// nkeymetadata.xml for the license file name and the base page.
			ZipUtils.ZipExtract(licenseName, strLicenseDir);

			string licensefile = strLicenseDir + Path.DirectorySeparatorChar + getXmlElement("licensefile");
			paramRetVal = getXmlElement("basepage");
			NCodeLib ncodelib = new NCodeLib();
			string[] ids = patternId.Split('.');
			// The offset is -1 when the pattern ID does not have exactly four dot-separated parts.
			long offset = calculateOffset(ids, paramRetVal.Split('.'));
			logger.Debug("Patternid, basepage, offset, copies:  " + patternId + " ,  " + paramRetVal + " ,  " + offset + " ,  " + job.NumCopies);
			ncodelib.GeneratePDFWithNCode(strLicenseDir, licensefile, offset, outputFileName, backgroundPDF);
		}

		private string GetLicenseZipFile(ProcessingJob job, string patternId)
		{
			string licensedata = "";

			// If folder is empty, no license is in the folder, then
			// get license from PAM.
			string dir = strLicenseDir;
			// The || short-circuits, so the range check, which reads nkeymetadata.xml, runs only
			// when the folder holds at least one .nkey file. A fetch happens when there is no such
			// file or the pattern lies outside the stored base page's range.
			if (Directory.GetFiles(dir, "*.nkey").Length == 0 || !ticketContainsPatternRange(patternId))
			{
				string[] patternchunkfiles = Directory.GetFiles(strLicenseDir, "chunk_unique_*");
				foreach (string f in patternchunkfiles) // remove all old chunkfiles, not needed anymore
					File.Delete(f);
				licensedata = PamFetchNeoLicense(job.ConfigName, patternId, job.GetStringProperty("DppAddress"), strLicenseDir);
			}

			// A fetch that finds no license returns an empty string, which ends here in an
			// exception.
			if (licensedata == "")
				throw new Exception("Could not open fetch licensefile");

			return licensedata;
		}

		private static string[] MultiplyBackgroundFiles(string[] backgroundEpsFiles, int copies)
		{
			string[] joined = new string[backgroundEpsFiles.Length * copies];

			for (int i = 0 ; i < copies; i++)
			{
				backgroundEpsFiles.CopyTo(joined, i*backgroundEpsFiles.Length);
			}

			backgroundEpsFiles.CopyTo(joined, backgroundEpsFiles.Length);

			return joined;
		}

		private string PamFetchNeoLicense(string strAppName, string strPattern, string strHost, string strLicenseDir)
		{			
			PatternManagerResponse pmr = patMgr.FetchNeoLicense(strAppName, strPattern, strHost);

			if (pmr == null)
			{
				logger.Debug("PsGenerator::PamFetchLicense(), No license was found on PAM.");
				return "";
			}
			// Write license to disc					
			string path = strLicenseDir + Path.DirectorySeparatorChar + pmr.Filename;
			// Rejects a returned file name that resolves outside the license folder, such as one
			// with ".." segments. The trailing separator keeps a sibling folder whose name starts
			// with the same text from matching the prefix.
			string licenseBaseDir = Path.GetFullPath(strLicenseDir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
			if (!Path.GetFullPath(path).StartsWith(licenseBaseDir, StringComparison.OrdinalIgnoreCase))
				throw new Exception("License file name does not lie within the license folder: " + pmr.Filename);
			logger.Debug(path + " : " + pmr.ByteData.ToArray().Length);
			FileStream licenseFileStream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write);
			pmr.ByteData.Position = 0;
			pmr.ByteData.CopyTo(licenseFileStream);
			licenseFileStream.Close();
			return path;
		}

		private long calculateOffset(string[] patternid, string[] basepage)
		{
			long NX = 512;
			long NY = 8192;
			long NZ = 1024;
			if (patternid.Length == 4)
			{
				long ix = Convert.ToInt64(patternid[0]) - Convert.ToInt64(basepage[0]);
				long iy = Convert.ToInt64(patternid[1]) - Convert.ToInt64(basepage[1]);
				long iz = Convert.ToInt64(patternid[2]) - Convert.ToInt64(basepage[2]);
				long it = Convert.ToInt64(patternid[3]) - Convert.ToInt64(basepage[3]);

				long ot = ix * NY * NZ * NX + iy * NY * NX + iz * NX + it;
				return ot;
			}
			else
			{
				return -1;
			}
		}

		/// <summary>
		/// Gets the basepage from the nkeymetadata.xml
		/// Basepage is the first page in the pattern
		/// Then checks whether the pattern lies within the range starting at the basepage
		/// </summary>
		/// <param name="pattern">Page to be printed</param>
		/// <returns>True if pattern is in Directory</returns>
		private bool ticketContainsPatternRange(string pattern)
		{
			logger.Debug("bsepage and pattern" + pattern + ",  " + getXmlElement("basepage"));
			string[] patternarr = pattern.Split('.');
			string[] basepagearr = getXmlElement("basepage").Split('.');

			int sec = Convert.ToInt32(patternarr[0]);
			int book = Convert.ToInt32(patternarr[1]);
			int x = Convert.ToInt32(patternarr[2]);
			int y = Convert.ToInt32(patternarr[3]);

			int secbase = Convert.ToInt32(basepagearr[0]);
			int bookbase = Convert.ToInt32(basepagearr[1]);
			int xbase = Convert.ToInt32(basepagearr[2]);
			int ybase = Convert.ToInt32(basepagearr[3]);

			
			// Section and book must equal the base page's. The third part must lie within
			// base..base+5 and the fourth within base..base+511, e.g. base 20.2.512.4096 accepts
			// 20.2.517.4607 but not 20.2.518.4096.
			if (sec != secbase) return false; // Section is different in pattern
			if (book != bookbase) return false; // Book is different in pattern
			if (x>xbase + 5 || x < xbase) return false; // x out of anoto5 series range
			if (y>ybase + 511 || y < ybase) return false; // y --//--
			
			// If pattern is in tickets correct directory, return true

			return true;
		}
		/// <summary>
		/// Get an element from nkeymetadata.xml
		/// </summary>
		/// <returns>Returns string e.g. "20.2.512.4096"</returns>
		private string getXmlElement(string element)
		{
			XmlDocument xdoc = new XmlDocument();
			xdoc.XmlResolver = null;
			xdoc.Load(strLicenseDir + Path.DirectorySeparatorChar + "nkeymetadata.xml");
		
			// The first matching element anywhere in the document is used. If there is none, root
			// is null and reading InnerText throws NullReferenceException.
			XmlElement root = (XmlElement) xdoc.SelectSingleNode("//"+element);
			
			return root.InnerText;
		}
	}
}
