using System;
using System.IO;
using log4net;
using System.Collections;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// Insert a patch that fixes the Anoto Papergen ISOLatin encoding
	/// </summary>
	/// <remarks>
	/// Anoto Papergen runtime application (Papgen.exe) allways adds an ISOLatin Encoding font dictionary definition in 
	/// the postscript file. PS printers and viewers do not read this correctly which makes them draw a blank
	/// page instead of the resulting form.<br />
	/// <br />
	/// This class takes Anoto generated postscript file and inserts the ISO Encoding data before the %%EndProlog directive
	/// so that the ps file is acquired processed and printed correctly.
	/// 
	/// Shared library dependencies:<br />
	/// log4net
	/// </remarks>
	internal class IsoLatinPatcher : IProcessor
	{
        private ILog logger;
        private TempFileService tempFileService;

		/// <value>
		/// Property to set this class logger instance
		/// </value>
		public ILog Logger
		{
			set { logger = value; }
		}
		
		/// <value>
		/// Property to set de shared TempFileService instance
		/// </value>
        public TempFileService TmpFileService
        {
            set { tempFileService = value; }
        }

        /// <summary>
        /// Reads the input PS file and insert the Encoding definition.
        /// </summary>
        /// <param name="job">The job holding the path to the PS file to patch</param>
        public void Process(ProcessingJob job)
        {
            logger.Info("IsoLatinPatcher::Process, Starting inserting patch for Anoto PaperSDK bug. jobId: " + job.JobId);


            string fileToPatch = job.GetStringProperty("FileToPatch");

            // A missing font list is treated as empty; the three standard fonts are still patched.
            ArrayList fontList = (ArrayList)job.GetObjectProperty("FontList");

            if (fontList == null)
                fontList = new ArrayList();

            int patchResult = InsertPatch(fileToPatch, fontList);

            // Only -1 signals failure; 0 is returned both when patched and when no %%EndProlog
            // exists.
            if (patchResult == -1)
            {
                job.Status = ProcessingJob.JobStatus.FAILURE;
                return;
            }

            logger.Info("IsoLatinPatcher::Process, End! jobId: " + job.JobId);
        }

        private int InsertPatch(string fileName)
        {
            return InsertPatch(fileName, new ArrayList());
        }

        /// <summary>
        /// Inserts the ISO Encoding declaration before %%EndProlog
        /// </summary>
        /// <param name="fileName">Full path to ps file that will be patched</param>
        private int InsertPatch(string fileName, ArrayList fonts)
        {
            if (!File.Exists(fileName))
            {
                logger.Error("IsoLatinPatcher::InsertPatch, file '" + fileName + "' does not exist!");
                return -1;
            }

            logger.Debug("IsoLatinPatcher::InsertPatch(), beginning to patch file " + fileName);

            // The three base fonts are added to the caller's list itself, so the job's FontList
            // grows too.
            if (!fonts.Contains("Courier"))
                fonts.Add("Courier");

            if (!fonts.Contains("Times-Roman"))
                fonts.Add("Times-Roman");

            if (!fonts.Contains("Helvetica"))
                fonts.Add("Helvetica");

            string isoLatinPatch = "";

            foreach (string fontName in fonts)
            {
                // Each font is redefined as a copy whose Encoding is ISOLatin1Encoding; FID is
                // removed so definefont accepts the copy.
                isoLatinPatch += "\r\n" +
                                 "\r\n/" + fontName + " findfont" +
                                 "\r\n0 dict copy begin " +
                                 "\r\n/Encoding ISOLatin1Encoding def" +
                                 "\r\n/" + fontName + " /FontName def" +
                                 "\r\ncurrentdict end" +
                                 "\r\ndup /FID undef" +
                                 "\r\n/" + fontName + " exch definefont pop" +
                                 "\r\n" + "\r\n";
            }

            try
            {
                //Insert the Encoding declaration before the %%EndProlog
                StreamReader sr = new StreamReader(fileName, System.Text.Encoding.GetEncoding("ISO-8859-1"));
                string psFile = sr.ReadToEnd();
                sr.Close();

                // Searching with the preceding newline matches the marker only at the start of a
                // line.
                string toFind = "\n%%EndProlog";

                int position = psFile.IndexOf(toFind);


                if (position == -1)
                {
                    logger.Debug("IsoLatinPatcher::InsertPatch(), %%EndProlog was not found in document. Returning.");
                    return 0;
                }

                // A match at offset 0 would put the patch before the first line, so nothing is
                // changed.
                if (position == 0)
                {
                    logger.Debug("IsoLatinPatcher::InsertPatch(), file " + fileName + " is empty. Returning.");
                    return 0;
                }

                logger.Debug("IsoLatinPatcher::InsertPatch(), found '%%EndProlog' at " + position);

                // Inserted at the newline position, so the patch ends up just before the
                // %%EndProlog line.
                psFile = psFile.Insert(position, isoLatinPatch);

                // The file is rewritten in place in Latin-1, as read, so every other byte stays as it was.
                StreamWriter writer = new StreamWriter(fileName, false, System.Text.Encoding.GetEncoding("ISO-8859-1"));
                writer.Write(psFile);
                writer.Close();

                return 0;
            }
            catch (Exception e)
            {
                logger.Error("IsoLatinPatcher::InsertPatch, exception caught: " + e.Message);
                return -1;
            }
        }
	}
}
