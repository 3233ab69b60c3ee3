using System;

namespace Lantaria.PapgenApi
{
	/// <summary>
	/// Exception to throw when there are no more pages available in license to create
	/// </summary>
	class NoMorePagesException : PaperGeneratorException
	{
		/// <summary>
		/// Internal to this assembly, so outside callers can only catch it as
		/// PaperGeneratorException.
		/// </summary>
		public NoMorePagesException(String message)
			: base(message)
		{
		}
	}
}
