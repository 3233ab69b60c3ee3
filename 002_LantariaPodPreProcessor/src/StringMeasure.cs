using System;
using System.Runtime.InteropServices;
using Lantaria.PapgenApi;
using System.Drawing;
using System.Collections;
using System.Diagnostics;


namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// Measure the width of text.
	/// </summary>
	class StringMeasure
	{
		#region GDI32 Functions
		[DllImport("gdi32.dll")]
		static extern IntPtr CreateDC(
			string driverName, 
			string deviceName, 
			string output, 
			// optional
			IntPtr lpinitData 
			);
		[DllImport("gdi32.dll")]
		static extern bool DeleteDC(
			IntPtr DC 
			);
		[DllImport("gdi32.dll")]
		static extern IntPtr CreateFont(
			int nHeight,
			int nWidth, 
			int nEscapement, 
			int nOrientation, 
			int fnWeight, 
			int fdwItalic, 
			int fdwUnderline, 
			int fdwStrikeOut, 
			int fdwCharSet, 
			int fdwOutputPrecision, 
			int fdwClipPrecision, 
			int fdwQuality, 
			int fdwPitchAndFamily, 
			string lpszFace
			);
		[DllImport("gdi32.dll")]
		static extern bool DeleteObject(
			IntPtr obj 
			);
		[DllImport("gdi32.dll")]
		static extern bool SelectObject(
			IntPtr DC, 
			IntPtr obj 
			);
		struct SIZE
		{ 
			public int cx; // Specifies the horizontal size, in logical units, 
			public int cy; // Specifies the vertical size, in logical units
		}; 
		[DllImport("gdi32.dll")]
		static extern bool GetTextExtentPoint32(
			IntPtr hdc, // Handle to a device context
			string s, // Long pointer to a character string
			int len, // Specifies the number of characters in the string that lpsz points to
			out SIZE size // Long pointer to a structure that receives the dimensions of the string, in logical units 
			);
		#endregion


		/// <summary>
		/// Returns one MeasuredString per output line. Input is split on CR and LF and empty lines
		/// are dropped, so blank lines never appear in the result.
		/// </summary>
		public static ArrayList WrapText(string textToAdd, float boxWidth, Font font)
		{
			ArrayList result = new ArrayList();

			// get all the split words
			String[] lines = textToAdd.Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

			Trace.WriteLine("WrapText called with text '" + textToAdd + "' and font " + font.ToString());
			// For each line
			for (int lineCount = 0 ; lineCount < lines.Length ; lineCount++)    {

				string strLine = lines[lineCount].Trim();
				Trace.WriteLine("Processing line " + lineCount + " of " + lines.Length + ": '" + strLine + "'");

				// MeasureText returns display logical units; PTToAD converts them to the units
				// used for boxWidth.
				double textWidth = UnitConversionUtils.PTToAD(StringMeasure.MeasureText(font, strLine)); 

				// Does it fit on one line?
				if (textWidth <= boxWidth) {
					result.Add(new MeasuredString(strLine, textWidth));
					continue;
				}

				// if not wrap by words
				Trace.WriteLine("Text does not fit on a single line, starting to calculate wrapping.");
				// create a sorted list of wrap points.
				System.Collections.SortedList alWrapPoints = new System.Collections.SortedList();
				// Key 0 with width 0.0 anchors the first segment; alWrapPoints[lastLineBreakPos]
				// looks up by key, so every break position must be a key.
				alWrapPoints.Add(0, 0.0);
				// Keys are character positions: each space, and the last character when it is not
				// a space. The SortedList keeps them in ascending order for the greedy pass below.
				for (int i = 0 ; i < strLine.Length ; i++) {
					if (strLine[i] == ' ') {
						// check the length of the line up to this point.
						alWrapPoints.Add(i, UnitConversionUtils.PTToAD(StringMeasure.MeasureText(font, strLine.Substring(0, i))));
					} else if (i+1 >= strLine.Length) {
						// this is the end of the line - but had no spaces!		
						alWrapPoints.Add(i, UnitConversionUtils.PTToAD(StringMeasure.MeasureText(font, strLine.Substring(0, i+1))));   
					}
				}

				//add as many words (on each line as can fit).

				ArrayList keys = new ArrayList(alWrapPoints.Keys);
				int lastLineBreakPos = 0;
				for (int i=1 ; i < alWrapPoints.Count ; i += 1) {
					// Greedy fit: keep advancing while the width from the last break to the next
					// wrap point stays under boxWidth. Widths are cumulative from the line start,
					// so a segment is a difference, e.g. 180.0 - 60.0 = 120.0.
					while (((i + 1 < alWrapPoints.Count) && ((double)alWrapPoints[keys[i+1]] - (double)alWrapPoints[lastLineBreakPos] < boxWidth))) {
						i++;
					}
					int pos = (int)keys[i];

					// The length pos - (lastLineBreakPos - 1) takes one character past pos, so the
					// break space is kept and then removed by Trim.
					string lineString = strLine.Substring(lastLineBreakPos, pos - (lastLineBreakPos -1)).Trim();   
					Trace.WriteLine("length: " + (double)alWrapPoints[pos] + ": '" + strLine.Substring(lastLineBreakPos, pos - (lastLineBreakPos -1)).Trim() + "'");
					Trace.WriteLine("pos: " + pos);
					Trace.WriteLine("lastLineBreakPos: " + lastLineBreakPos);
					// Width comes from the cumulative offsets and is not remeasured, so it still
					// includes the leading space after a break.
					double width = (double) alWrapPoints[pos] - (double) alWrapPoints[lastLineBreakPos];
					Trace.WriteLine("Line width of text: " + lineString + ": " + width);

					result.Add(new MeasuredString(lineString, width));

					lastLineBreakPos = pos;
				}
			}
			return result;
		}

		private double MeasureStringByChars(Font font, string s) {
			double width = 0.0;
			for (int i=0 ; i < s.Length ; i++) {
				width += StringMeasure.MeasureText(font, s.Substring(i, 1));
			}
			return width;
		}

		public static double MeasureText(Font font, String text) {
			double width = 0.0;

			// A fresh display DC and font are made and freed on every call, so each measurement
			// pays that cost.
			IntPtr dc = CreateDC("DISPLAY", null, null, IntPtr.Zero);
			IntPtr font_handle = IntPtr.Zero;
			try {
				// Create font. fdwWeight 400 = normal, 700 = FW_BOLD
				int fdwWeight = font.Bold ? 700 : 400;
				// The point size is truncated to an integer, so fractional sizes measure as the
				// next smaller size.
				int size = (int)font.SizeInPoints;
				// A negative nHeight asks for the character height rather than the cell height.
				font_handle = CreateFont(
					-1 * size, // nHeight
					0, // nWidth
					0, //nEscapement
					0, //nOrientation
					fdwWeight, // fdwWeight
					font.Italic ? 1 : 0, //fdwItalic
					0, // fdwUnderline
					0, // fdwStrikeOut
					0, // fdwCharSet
					2, // fdwOutputPrecision
					0, //fdwClipPrecision
					0, // fdwQuality
					0, // fdwPitchAndFamily
					font.Name // font name
					);
				if (font_handle == IntPtr.Zero) {
					throw new Exception("Unknown font " + font.Name);
				}
				// Select font in DC
				SelectObject(dc, font_handle);
				// Get the string width
				SIZE mysize;
				GetTextExtentPoint32(dc, // drawing context
					text, // text to measure
					text.Length, // Length
					out mysize); // WinAPI rectangle
				width = mysize.cx / 1.0;
			} finally {
				// Clean up ,important!
				if (font_handle != IntPtr.Zero) DeleteObject(font_handle);
				if (dc != IntPtr.Zero) DeleteDC(dc);
			}
			return width;
		}
	}
}
