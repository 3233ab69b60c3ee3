using System;

namespace Lantaria.Pod.PreProcessor.PapgenApi
{
	/// <summary>
	/// Summary description for InvalidLicenseException.
	/// </summary>
	public class InvalidLicenseException : PaperGeneratorException
	{
		/// <summary>
		/// The message is passed to the base exception unchanged.
		/// </summary>
		public InvalidLicenseException(String message) : base(message)
		{
		}
	}
}
