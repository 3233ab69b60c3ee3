using System;

namespace Lantaria.PapgenApi
{
	/// <summary>
	/// Summary description for InvalidLicenseException.
	/// </summary>
	public class InvalidLicenseException : PaperGeneratorException
	{
		/// <summary>
		/// Thrown by Clone when the licence does not cover the base page address.
		/// </summary>
		public InvalidLicenseException(String message)
			: base(message)
		{
		}//public InvalidLicenseException(String message) : base(message)
	}//public class InvalidLicenseException : PaperGeneratorException
}//namespace Lantaria.PapgenApi
