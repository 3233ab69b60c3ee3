using System;
using System.IO;
using log4net;
using System.Text;


namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// Insert a patch that fixes Adobe Acrobat 8 bug with /FontBBox.
	/// </summary>
	/// <remarks>
	/// This class takes a file as input and replaces the string "/FontBbox[0 0 1 1]/"
	/// to "/FontBbox[0 0 0.3 0.3]/" If there's no match nothing is done.<br />
	/// 
	/// Shared library dependencies:<br />
	/// log4net
	/// </remarks>
	internal class FontBBoxPatcher : IProcessor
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
		/// Reads the input PDF file and inserts the patch.
		/// </summary>
		/// <param name="job">The job holding the path to the file to patch</param>
		public void Process(ProcessingJob job)
		{
			logger.Debug("FontBBoxPatcher::Process(), Starting inserting patch for Acrobat 8 bug. jobId: " + job.JobId);

			string infile = job.GetStringProperty("PdfToPatch");
			// Allocated before patching, so the temp file exists even when patching fails and
			// PatchedPdf is left unset.
			string patchedFile = tempFileService.AllocateFile(job.JobId, job.ConfigName);

			try {
				InsertPatch2(infile, patchedFile);
				
				// Downstream steps read the output path from PatchedPdf; it is set only after
				// InsertPatch2 returns without throwing.
				job.SetProperty("PatchedPdf", patchedFile);

				logger.Debug("FontBBoxPatcher::Process(), Done! jobId: " + job.JobId);
			} catch ( Exception e ) {
				logger.Error("FontBBoxPatcher::Process, caught exception", e);
				// Failure is reported through the job status instead of rethrowing, so the caller
				// keeps running.
				job.Status = ProcessingJob.JobStatus.FAILURE;
				return;
			}
		}


		/// <summary>
		/// Streams the input byte by byte and replaces every exact occurrence of "/FontBBox[0 0 1
		/// 1]/" with the wider-valued form; all other bytes are copied unchanged. Returns the
		/// number of replacements.
		/// </summary>
		private int InsertPatch2(string inFile, string outFile)
		{
			int count = 0;

			if (!File.Exists(inFile))
				throw new FileNotFoundException("File " + inFile + " does not exist!");

			logger.Debug("FontBBoxPatcher::InsertPatch2(), beginning to patch file " + inFile);

			// File.OpenWrite does not truncate, so an existing longer file at outFile would keep
			// its old trailing bytes.
			BinaryWriter outStream = new BinaryWriter(File.OpenWrite(outFile));
			BinaryReader inBinStream = new BinaryReader(File.OpenRead(inFile));

			int matchCount = 0;
			byte bufChar, bufChar2;
			int j = 0;

			ASCIIEncoding ascii = new ASCIIEncoding();

			String matchStr = "/FontBBox[0 0 1 1]/";

			String patch    = "/FontBBox[0 0 0.3 0.3]/";

			ascii.GetBytes(matchStr);
			byte[] patchBytes = ascii.GetBytes(patch);

			int matchLen = matchStr.Length;

			long inFileSize = inBinStream.BaseStream.Length;

			bool match = true;
			
			MemoryStream memStream = new MemoryStream();

			while (inBinStream.BaseStream.Position < inFileSize)
			{
				match = true;
						
				bufChar = inBinStream.ReadByte();

				// Bytes are compared with chars of the ASCII pattern, which works because the
				// pattern is pure ASCII.
				if (bufChar != matchStr[0])
				{
					outStream.Write(bufChar);
				}

				else
				{
					// Bytes read while trying a match are buffered so they can be written back
					// unchanged if the match fails.
					memStream.WriteByte(bufChar);

					for (j = 1; j < matchLen; j++)
					{
						// Near end of file a partial match cannot complete; the buffered bytes are
						// flushed as they are.
						if (inBinStream.BaseStream.Position + 1 > inFileSize)
						{
							match = false;
							break;
						}

						bufChar2 = inBinStream.ReadByte();
						memStream.WriteByte(bufChar2);

						// On a mismatch the failing byte is already consumed and written out with
						// the buffer, so a "/" that starts a real match right there is missed;
						// matches are not retried from inside a failed candidate.
						if (bufChar2 != matchStr[j])
						{
							match = false;
							break;
						}
					}

					if (match)
					{
						logger.Debug("FontBBoxPatcher::InsertPatch2(), found FontBBox at position " + outStream.BaseStream.Position);

						// The patch is 4 bytes longer than the match, so output offsets shift by 4
						// per replacement.
						outStream.Write(patchBytes);

						count++;
					}
					else
					{
						outStream.Write(memStream.ToArray());
					}
					
					// A fresh buffer per candidate keeps bytes from an earlier attempt out of the
					// next one.
					memStream = new MemoryStream();
				}
			}
			
			memStream.Close();
			memStream.Dispose();
			
			
			inBinStream.Close();
			outStream.Close();

			return count;
		}

		/// <summary>
		/// Whole-file variant of the same replacement: loads the input into memory and scans every
		/// start offset.
		/// </summary>
		private int InsertPatch(string inFile, string outFile)
		{
			int count = 0;

			if (!File.Exists(inFile))
				throw new FileNotFoundException("File " + inFile + " does not exist!");

			logger.Debug("FontBBoxPatcher::InsertPatch(), beginning to patch file " + inFile);

			FileStream inStream = new FileStream(inFile, FileMode.Open, FileAccess.ReadWrite);
			FileStream outStream = new FileStream(outFile, FileMode.OpenOrCreate, FileAccess.ReadWrite);

			byte[] inBuf = ReadFully(inStream);

			ASCIIEncoding ascii = new ASCIIEncoding();
			byte[] match = ascii.GetBytes("/FontBBox[0 0 1 1]/");
			byte[] patch = ascii.GetBytes("/FontBBox[0 0 0.3 0.3]/");

			for (int i = 0; i < inBuf.Length; i++)
			{
				bool found = false;

				for (int j = 0; j < match.Length; j++)
				{
					if (i + j >= inBuf.Length || inBuf[i+j] != match[j])
					{
						found = false;
						break;
					}

					found = true;
				}

				if (found)
				{
					logger.Debug("FontBBoxPatcher::InsertPatch(), found FontBBox at position " + i);

					//Write patch and adjust for matched chars.
					count++;
					foreach (byte p in patch)
						outStream.WriteByte(p);
					// Skips the rest of the matched bytes; the loop's i++ supplies the final step.
					i = i + match.Length - 1;
					found = false;
				}
				else
				{
					//Copy every byte we are not substituting to the outputfile
					outStream.WriteByte(inBuf[i]);
				}
			}


			inStream.Close();
			outStream.Close();

			return count;
		}

		/// <summary>
		/// Reads until Read returns 0, then closes the source stream as well.
		/// </summary>
		private static byte[] ReadFully(Stream stream)
		{
			byte[] buffer = new byte[32768];

			using (MemoryStream ms = new MemoryStream())
			{
				while (true)
				{
					int read = stream.Read(buffer, 0, buffer.Length);

					if (read <= 0)
					{
						stream.Close();
						return ms.ToArray();
					}

					ms.Write(buffer, 0, read);
				}
			}
		}
	}
}
