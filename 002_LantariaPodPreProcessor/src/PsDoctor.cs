/*
 * Edits PostScript files as text: it removes showpage operators, joins files, inserts a comment
 * after the header comments and rotates pages by 90 degrees. Rotate reads the input once and
 * tracks two states. Inside a page setup, from a %%Page: line to %%EndPageSetup, it swaps the page
 * bounding box and /PageSize dimensions and replaces the following translate line. After %%Trailer
 * it swaps the document bounding box. All other lines are copied with LF endings.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Text.RegularExpressions;
using System.IO;
using System.Globalization;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// Rewrites PostScript text line by line. Numbers are parsed with the en-US culture so a
	/// comma-decimal locale cannot misread them. Files are read and written in Latin-1, so every
	/// other byte (Latin-1 text, binary data) stays as it was.
	/// </summary>
	public class PsDoctor
	{
		private static readonly System.Text.Encoding Latin1 = System.Text.Encoding.GetEncoding("ISO-8859-1");
		private bool force_save = false;
		private bool dont_strip = false;

		private const string SAVE = "save %psjoin\n";
		private const string RESTORE = "restore %psjoin\n";
		private CultureInfo cultureInfo;

		public PsDoctor()
		{
			cultureInfo = new CultureInfo("en-US");
		}
		
		public void StripShowPage(string filePath)
		{

			// The \s on each side takes in the surrounding whitespace, so showpage inside a longer
			// name is left alone, and one at the very start or end of the file is not matched. The
			// replacement restores line breaks and spaces out the word, so a second run finds
			// nothing.
			string pattern = @"\sshowpage\s";
			string replacement = "\n% I removed s h o w p a g e \n";

			StreamReader sr = new StreamReader(filePath, Latin1);
			string input = sr.ReadToEnd();
			sr.Close();

			string result = Regex.Replace(input,pattern,replacement);
			StreamWriter sw = new StreamWriter(filePath, false, Latin1);
			sw.Write(result);
			sw.Close();
		}
		
		/// <summary>
		/// Joins all PS-files (thats only offset files in this application) in one file and writes it to outputPath
		/// </summary>
		/// <param name="psFiles">All the pages that needs to join sorted i the way they need to be joined</param>
		/// <param name="outputPath"></param>
		public void JoinOffsetFile(ArrayList psFiles, string outputPath)
		{
			StreamWriter output= new StreamWriter(outputPath, false, Latin1);

			try
			{
				// Files are appended in list order with nothing between them. Each line is written
				// with "\n", so CRLF endings become LF and a last line without a newline gains
				// one.
				for (int i=0;i<psFiles.Count;i++)
				{ 
					String psFile = (String)psFiles[i];	
					StreamReader input = new StreamReader(psFile, Latin1);
					String line = null;
				
					while ((line = input.ReadLine()) != null)
					{
						output.Write(line + "\n");
					}
				
					input.Close();
				}
			}
			finally
			{
				output.Close();
			}
		}
		
		public void AddComment(string psFile, string outputPath, string comment)
		{
			bool commentAdded = false;

			using (StreamReader br = new StreamReader(psFile, Latin1))
			{
				using (StreamWriter bw = new StreamWriter(outputPath, false, Latin1))
				{
					string rdString;
					while ((rdString = br.ReadLine()) != null)
					{
						// The comment goes only before the first line exactly equal to
						// %%EndComments; if there is no such line, the output is a copy without
						// it.
						if (commentAdded == false && rdString.Equals("%%EndComments"))
						{
							bw.WriteLine(comment);
							commentAdded = true;
						}
						bw.WriteLine(rdString);
					}
				}
			}
		}
		
		public void Rotate(string psFile, string outputPath)
		{
			StreamWriter output = new StreamWriter(outputPath, false, Latin1);
			
			bool trailerFound = false;
			bool pagesetupFound = false;
			string boundingBox = "";
			
			StreamReader input = new StreamReader(psFile, Latin1);
			try
			{
				String line = null;
				while ((line = input.ReadLine()) != null)
				{
					if (line.StartsWith("%%Page:"))
					{
						pagesetupFound = true;
					}

					if (pagesetupFound)
					{					
						if (line.StartsWith("%%PageHiResBoundingBox") || line.StartsWith("%%PageBoundingBox"))
						{
							// Keeps the last page bounding box seen, in its original orientation.
							// It is not reset per page, so a later page without one reuses it for
							// its translation.
							boundingBox = line;
							output.Write(rotateBoundingBoxString(line) + "\n");
						}
						else if (line.Trim().StartsWith("/PageSize"))
						{
							output.Write(rotatePageSize(line) + "\n");
						}
						else if(line == "%%EndPageSetup")
						{
							pagesetupFound = false;

							output.Write(line + "\n");
						
							int tries = 0;
							// The translate line must be among the first 11 lines after
							// %%EndPageSetup. Up to 10 lines before it are copied, and the
							// translate line itself is dropped in favour of the rotated one.
							// Reaching end of file here throws NullReferenceException.
							while (!(line = input.ReadLine()).EndsWith("translate") && (tries <= 10))
							{
								output.Write(line + "\n");
								tries++;
							}
						
							if (tries > 10)
								throw new Exception("Unable to find translate command - unable to rotate");
						
							if (boundingBox == "")
								throw new Exception("PageHiresBoundingBox was not set - unable to rotate");
							
							string translation = createRotatedTranslation(boundingBox);
							output.Write (translation + "\n");
						}
						else
						{
							output.Write(line + "\n");
						}
					
						// Page setup lines skip the trailer handling and the write at the end of
						// the loop.
						continue;
					}

					if (trailerFound)
					{
						if (line.StartsWith("%%HiResBoundingBox") || line.StartsWith("%%BoundingBox"))
						{
							output.Write(rotateBoundingBoxString(line) + "\n");
							continue;
						}
					}
					else
					{
						// The %%Trailer line itself falls through and is copied; only bounding
						// boxes after it are swapped.
						if (line.Equals("%%Trailer"))
							trailerFound = true;					
					}
				
					output.Write(line + "\n");
				}
			
			}
			finally
			{
				input.Close();
				
				output.Close();
			}
		}
		
		private string patchBoundingBoxString(string boundingBox, bool rotate)
		{
			string[] splitexpr = boundingBox.Split(new char[] {' '},5);
			if (splitexpr.Length != 5)
				throw new Exception("Unable to patch boundingbox string: " + boundingBox);

			double firstPair = double.Parse(splitexpr[1], cultureInfo) + double.Parse(splitexpr[3], cultureInfo);
			double secondPair = double.Parse(splitexpr[2], cultureInfo) + double.Parse(splitexpr[4], cultureInfo);
			
			if (rotate)
				return string.Join(" ", new string[] {splitexpr[0], "0", "0", secondPair.ToString(cultureInfo), firstPair.ToString(cultureInfo)});
			else
				return string.Join(" ", new string[] {splitexpr[0], "0", "0", firstPair.ToString(cultureInfo), secondPair.ToString(cultureInfo)});
		}
		
		private string rotateBoundingBoxString(string boundingBox)
		{
			// The split is limited to five parts on single spaces, so the keyword and the four
			// numbers must be separated by exactly one space each.
			string[] splitexpr = boundingBox.Split(new char[] {' '},5);
			if (splitexpr.Length != 5)
				throw new Exception("Unable to patch boundingbox string: " + boundingBox);

			// Parsing only throws FormatException on a non-numeric value before anything is
			// written; the text is then swapped as written, e.g. "%%BoundingBox: 10 20 300 400"
			// becomes "%%BoundingBox: 20 10 400 300".
			double.Parse(splitexpr[1], cultureInfo);
			double.Parse(splitexpr[3], cultureInfo);
			double.Parse(splitexpr[2], cultureInfo);
			double.Parse(splitexpr[4], cultureInfo);
			
			return string.Join(" ", new string[] {splitexpr[0], splitexpr[2], splitexpr[1], splitexpr[4], splitexpr[3]});
		}
		
		/// <summary>
		/// Get RectangleF from boundingbox string ex boundingboxstring = "%%HiResBoundingBox: 0 0 200 300"
		/// returns a rectangle between 200x300
		/// </summary>
		/// <param name="boundingBoxString"></param>
		/// <returns></returns>
		private RectangleF getBoundingBox(string boundingBoxString)
		{
			string[] splitexpr = boundingBoxString.Split(new char[] {' '},5);
			if (splitexpr.Length != 5)
				throw new Exception("Unable to parse boundingbox string: " + boundingBoxString);

			float x = float.Parse(splitexpr[1], cultureInfo);
			float y = float.Parse(splitexpr[2], cultureInfo);
			float x2 = float.Parse(splitexpr[3], cultureInfo);
			float y2 = float.Parse(splitexpr[4], cultureInfo);
			
			float width = x2 - x;
			float height = y2 - y;
			
			return new RectangleF(new PointF(x,y), new SizeF(width, height));
		}
		
		private string rotatePageSize(string pageSize)
		{
			// Expects "/PageSize [w h]" with one space inside the brackets. Any text after "]" is
			// kept.
			string[] splits = pageSize.Split(new char[] {'[', ']'},3);

			// Example: "/PageSize [595 842] def" splits into "/PageSize ", "595 842" and " def",
			// giving "/PageSize [842 595] def" with any leading indentation kept.
			string[] wxh = splits[1].Split(new char[] {' '},2);
			
			return splits[0] + "[" + wxh[1] + " " + wxh[0] + "]" + (splits.Length > 2 ? splits[2] : "");

		}

		private string createRotatedTranslation(string pageHiResBoundingBoxString)
		{
			string[] splits = pageHiResBoundingBoxString.Split(new char[] {' '},5);
			if (splits.Length != 5)
				throw new Exception("Unable to rotate translation string: '" + pageHiResBoundingBoxString + "' is not a valid bounding box");
			
			// Uses the unrotated box's lower y and upper x: "%%PageHiResBoundingBox: 0 0 595.28
			// 841.89" gives "0 595.28 translate -90 rotate".
			return splits[2] + " " + splits[3] +" translate -90 rotate";
		}
	}
}
