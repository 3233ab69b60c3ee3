/*
 * Checks the papgen wrapper classes against a library that refuses every licence: app-info storage
 * on AnotoDoc, disposal, float parsing under a comma-decimal culture, licence errors, page-address
 * matching, unit conversions, and pixel conversions that must leave no window open. Each test
 * creates its own AnotoDoc in a using block, so no document state carries over between tests. The
 * culture test changes thread-wide state and restores it, and the window test only reads a
 * process-wide table.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Lantaria.PapgenApi;
using Xunit;

namespace PrintProcessing.Tests
{
	/// <summary>003's classes over the papgen stand-in, which refuses every licence.</summary>
	public class PapgenApiTests
	{
		[Fact]
		public void AppInfoRoundTrip()
		{
			using (AnotoDoc doc = new AnotoDoc())
			{
				doc.SetAppInfo("form", "Order");
				doc.SetAppInfo("customer", "Åsa Öberg");
				Assert.Equal(2, doc.GetAppInfoCount());
				Assert.Equal("customer", doc.GetAppInfoName(1));
				Assert.Equal("Åsa Öberg", doc.GetAppInfo("customer"));
				// An unknown name reads back as null rather than throwing.
				Assert.Null(doc.GetAppInfo("missing"));
				// Setting a name that is already present throws instead of overwriting the value.
				Assert.Throws<PaperGeneratorException>(() => doc.SetAppInfo("form", "again"));
				Assert.Throws<PaperGeneratorException>(() => doc.GetAppInfoName(2));
			}
		}

		[Fact]
		public void SecondDisposeLeavesOtherDocumentsAlone()
		{
			AnotoDoc first = new AnotoDoc();
			first.Dispose();
			using (AnotoDoc second = new AnotoDoc())
			{
				// A second Dispose of an already disposed document, made while another document is
				// live, must not disturb the live document's app info.
				first.Dispose();
				second.SetAppInfo("form", "Order");
				Assert.Equal("Order", second.GetAppInfo("form"));
			}
		}

		[Fact]
		public void AppInfoAsFloatReadsDotDecimalsInACommaCulture()
		{
			CultureInfo culture = Thread.CurrentThread.CurrentCulture;
			// Under de-DE a culture-sensitive parse treats the dot as a group separator, so the
			// assertion can only pass if the value is read with a dot decimal.
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				using (AnotoDoc doc = new AnotoDoc())
				{
					doc.SetAppInfo("fontsize", "10.5");
					Assert.Equal(10.5f, doc.GetAppInfoAsFloat("fontsize"));
				}
			}
			finally
			{
				// The restore is in finally so that a failed assertion cannot leave later tests on
				// this thread running under de-DE.
				Thread.CurrentThread.CurrentCulture = culture;
			}
		}

		[Fact]
		public void LicenceIsRefused()
		{
			string file = Path.GetTempFileName();
			File.WriteAllText(file, "<license/>");
			// A readable file is loaded but refused, and its message carries "---No license
			// loaded---". A missing path fails earlier with a different message prefix.
			PaperGeneratorException loaded = Assert.Throws<PaperGeneratorException>(() => new License(file));
			Assert.Contains("---No license loaded---", loaded.Message);
			Assert.StartsWith("Unknown error loading license", Assert.Throws<PaperGeneratorException>(() => new License(file + ".missing")).Message);

			using (AnotoDoc doc = new AnotoDoc())
			{
				// Once a licence from IntPtr.Zero fails verification, page creation and laser
				// pattern generation on the same document also throw.
				Assert.Equal("Verification of License failed!", Assert.Throws<PaperGeneratorException>(() => doc.SetLicense(new License(IntPtr.Zero))).Message);
				Assert.Throws<PaperGeneratorException>(() => doc.CreatePage("1.2.3.4", "page", 100, 100));
				Assert.Equal("License invalid. [-16]", Assert.Throws<PaperGeneratorException>(() => doc.GeneratePatternForLaser(file + ".pau", true)).Message);
			}
		}

		[Fact]
		public void ContainsPageAddressRules()
		{
			Assert.True(License.ContainsPageAddress("1.2.3.4", "1.2.3.4"));
			Assert.True(License.ContainsPageAddress("1.2.3.4", "1.2.*.*"));
			Assert.False(License.ContainsPageAddress("1.2.3.4", "1.3.*.*"));
			Assert.False(License.ContainsPageAddress("1.2.3.5", "1.2.3.4"));
			// The address and the pattern must have the same number of dot-separated parts. A "*"
			// stands for one whole part, so 3 parts against 4 and 5 parts against 4 are both
			// false.
			Assert.False(License.ContainsPageAddress("1.2.3", "1.2.3.*"));
			Assert.False(License.ContainsPageAddress("1.2.3.4.5", "*.*.*.*"));
		}

		[Fact]
		public void AddressPlusOffsetNeedsTheLicenceToHoldTheBase()
		{
			// The page cap stands behind the licence: a refused licence holds no address at all.
			License refused = new License(IntPtr.Zero);
			// This throws IndexOutOfRangeException, not PaperGeneratorException, so a catch of
			// PaperGeneratorException alone would not catch it.
			Assert.Throws<IndexOutOfRangeException>(() => refused.AddressPlusOffset("1.2.3.4", 1));
		}

		[Fact]
		public void UnitConversions()
		{
			// The expected values trace to fixed ratios: 210 mm gives 700, so 10/3 per mm, and 210
			// back gives 63, so 0.3 mm per unit. 72 pt is one inch, which is 25.4 mm or 84.667
			// units.
			Assert.Equal(700f, UnitConversionUtils.MMToAD(210), 3);
			Assert.Equal(63f, UnitConversionUtils.ADToMM(210), 3);
			Assert.Equal(25.4f, UnitConversionUtils.PTToMM(72f), 3);
			Assert.Equal(84.667, UnitConversionUtils.PTToAD(72), 3);
			Assert.Equal(85.039f, UnitConversionUtils.ADToPT(100), 3);
			Assert.Equal(1f, UnitConversionUtils.MMToInch(25.4f), 4);
			Assert.Equal(144f, UnitConversionUtils.InchToPT(2), 3);
			Assert.Equal(84.667f, UnitConversionUtils.InchToAD(1), 3);
			Assert.Equal(101.235f, UnitConversionUtils.OffsetToLaserCoordinates(100), 3);
		}

		[Fact]
		public void PixelConversionsCloseTheirForm()
		{
			// Mono keeps every window handle that is still open in this table; the first form also
			// opens one that stays for the process.
			ICollection windows = (ICollection)typeof(NativeWindow).GetField("window_collection", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
			// The first call may open the window that stays for the process, so the count is read
			// only after it.
			UnitConversionUtils.PixelsToMM(96);
			int open = windows.Count;
			UnitConversionUtils.PixelsToMM(96);
			// The class with the same name in the other namespace must also close what it opens.
			Lantaria.Pod.PreProcessor.PapgenApi.UnitConversionUtils.PixelsToMM(96);
			Assert.Equal(open, windows.Count);
		}
	}
}
