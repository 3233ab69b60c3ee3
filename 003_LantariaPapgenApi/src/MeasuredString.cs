using System;

namespace Lantaria.PapgenApi
{
	/// <summary>
	/// Encapsulates a String which can be passed together with its width
	/// back from an ITextBox.getLine() implementation.
	/// </summary>
	
	public class MeasuredString
	{
		public double width;
		public string text = "";

		/// <summary>
		/// Text is assigned as given; a null argument replaces the default empty string.
		/// </summary>
		public MeasuredString(string text, double width)
		{
			this.text = text;
			this.width = width;
		}

		/// <summary>
		/// The text is exposed read-only, but the public field can still be changed directly.
		/// </summary>
		public string String 
		{
			get { return text; }
		}

		public override string ToString()
		{
			return text;
		}
	}
}
