using System;
using Lantaria.PapgenApi;

namespace Lantaria.PapgenApi.Example
{
	/// <summary>
	/// A short example of the library: a document with app info, the context, unit conversions and
	/// a licence file that the pattern generator is asked to load.
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			AnotoDoc doc = new AnotoDoc();
			doc.SetAppInfo("form", "Order form");
			doc.SetAppInfo("customer", "Åsa Öberg");
			for (int i = 0; i < doc.GetAppInfoCount(); i++)
			{
				string name = doc.GetAppInfoName(i);
				Console.WriteLine("app info " + name + " = " + doc.GetAppInfo(name));
			}

			Context.CurrentScale = Context.Scale.MM;
			Context.CurrentOrigo = Context.Origo.TOP_LEFT;
			Console.WriteLine("context: scale " + Context.CurrentScale + ", origo " + Context.CurrentOrigo);

			Console.WriteLine("210 mm = " + UnitConversionUtils.MMToAD(210) + " AD = " + UnitConversionUtils.MMToInch(210) + " inch");
			Console.WriteLine("72 pt = " + UnitConversionUtils.PTToMM(72f) + " mm, 100 AD = " + UnitConversionUtils.ADToPT(100) + " pt");

			string licenseFile = args.Length > 0 ? args[0] : "license.oal";
			try
			{
				License license = new License(licenseFile);
				doc.SetLicense(license);
				Console.WriteLine("licence " + license.GetName() + " accepted");
			}
			catch (PaperGeneratorException e)
			{
				Console.WriteLine("licence refused: " + e.Message);
				return 1;
			}
			finally
			{
				doc.Dispose();
			}
			return 0;
		}
	}
}
