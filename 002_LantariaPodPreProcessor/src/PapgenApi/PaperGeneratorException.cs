/*
 * Signals paper generator failures; the integer overload puts the code into its message.
 */
using System;

namespace Lantaria.Pod.PreProcessor.PapgenApi
{
	public class PaperGeneratorException : Exception
	{
		public PaperGeneratorException(string message) : base(message) { }
		public PaperGeneratorException(int errorcode) : base("Unknown error with code:" + errorcode) { }
	}
}
