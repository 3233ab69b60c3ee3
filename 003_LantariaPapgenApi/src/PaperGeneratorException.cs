using System;

namespace Lantaria.PapgenApi
{
	/// <summary>
	/// Summary description for PapGenException.
	/// </summary>
	public class PaperGeneratorException : Exception
	{
		/// <summary>
		/// Used for all wrapper failures. Callers can catch this type to handle every error from
		/// the library.
		/// </summary>
		public PaperGeneratorException(String message)
			: base(message)
		{
		}//public PaperGeneratorException(String message) : base(message)

		/// <summary>
		/// For native codes with no mapped text; the code ends up in the message.
		/// </summary>
		public PaperGeneratorException(int errorcode)
			: base("Unknown error with code:" + errorcode)
		{
		}//public PaperGeneratorException(int errorcode)
	}//public class PaperGeneratorException : Exception
}//namespace Lantaria.PapgenApi
