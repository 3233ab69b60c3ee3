// Stand-in for NCodeLibWrapper, a vendor pattern generator (no package serves it). It can verify no
// licence file, so it refuses every one: GeneratePDFWithNCode always throws, before it reads or
// writes any file. The caller (NeoPsGenerator) ignores the return value, so a failure can only be
// seen as an exception.
using System;

namespace NCodeLibWrapper
{
	public class NCodeLib
	{
		public void GeneratePDFWithNCode(string licenseDir, string licenseFile, long offset, string outputPdf, string backgroundPdf)
		{
			throw new Exception("NCode licence " + licenseFile + " could not be verified: this pattern generator is a stand-in that can verify no licence. No PDF was written to " + outputPdf + ".");
		}
	}
}
