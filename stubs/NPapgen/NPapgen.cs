// Stand-in for NPapgen, the outside .NET API of the Anoto pattern generator (no package serves it).
// Only the members AnotoPsGenerator calls, each handed on to the project's own library
// Lantaria.PapgenApi (003) over the same native generator. Coordinates and sizes are passed through
// in that library's current units (AD unless Context.CurrentScale was changed); a PointF is
// (X = left, Y = the vertical coordinate the 003 method names: top or bottom). Errors from 003,
// above all its refusal of a licence, come through unchanged.
using System;
using System.Drawing;
using System.IO;
using Papgen = Lantaria.PapgenApi;

namespace NPapgen
{
	/// <summary>
	/// Names the library the NPapgen classes hand on to.
	/// </summary>
	public static class StandIn
	{
		public const string HandsOnTo = "Lantaria.PapgenApi";
	}
}

namespace NPapgen.Anoto
{
	public enum OriginDefinitions
	{
		Origin3mmFromLowerLeft
	}

	/// <summary>
	/// Each name is the PostScript encoding name handed to the generator.
	/// </summary>
	public enum FontEncoding
	{
		ISOLatin1Encoding
	}
}

namespace NPapgen.Anoto.Common
{
	public static class Utils
	{
		/// <summary>
		/// Sets the process-wide origin; the lower-left origin is 003's BOTTOM_LEFT.
		/// </summary>
		public static void SetOrigo(OriginDefinitions origin)
		{
			switch (origin)
			{
				case OriginDefinitions.Origin3mmFromLowerLeft:
					Papgen.Context.CurrentOrigo = Papgen.Context.Origo.BOTTOM_LEFT;
					break;
				default:
					throw new ArgumentOutOfRangeException("origin", origin, "Unknown origin");
			}
		}
	}

	/// <summary>
	/// A page address "a.b.c.d" (parts may be "*").
	/// </summary>
	public class PageAddress
	{
		private string address;

		public PageAddress(string address)
		{
			if (address == null)
				throw new ArgumentNullException("address");
			this.address = address;
		}

		public override string ToString()
		{
			return address;
		}
	}
}

namespace NPapgen.Anoto.ComponentModel
{
	using NPapgen.Anoto.Common;

	public class AnotoDoc : IDisposable
	{
		private License license;

		internal Papgen.AnotoDoc Inner { get; private set; }

		public AnotoDoc()
		{
			Inner = new Papgen.AnotoDoc();
		}

		/// <summary>
		/// The licence the document's pages are made under; setting it verifies it (003 SetLicense).
		/// </summary>
		public License License
		{
			get { return license; }
			set
			{
				if (value == null)
					throw new ArgumentNullException("value");
				Inner.SetLicense(value.Inner);
				license = value;
			}
		}

		public void AdditionalSwitches(string switches)
		{
			Inner.AdditionalSwitches(switches);
		}

		public void GeneratePatternForLaser(string outputFile, bool limitedColors)
		{
			Inner.GeneratePatternForLaser(outputFile, limitedColors);
		}

		public void GeneratePatternForOffset(string outputFile)
		{
			Inner.GeneratePatternForOffset(outputFile);
		}

		public void Dispose()
		{
			Inner.Dispose();
		}
	}

	public class License
	{
		internal Papgen.License Inner { get; private set; }

		/// <summary>
		/// Loads a licence file; 003 throws when it can't load or verify it.
		/// </summary>
		public License(FileInfo file)
		{
			Inner = new Papgen.License(file.FullName);
		}

		public PageAddress GetPageAddress()
		{
			return new PageAddress(Inner.GetPageAddress());
		}

		public string GetName()
		{
			return Inner.GetName();
		}

		public string GetTemplateName()
		{
			return Inner.GetTemplateName();
		}

		public int GetMaxPages()
		{
			return Inner.GetMaxPages();
		}
	}

	public class Page
	{
		internal Papgen.Page Inner { get; private set; }

		/// <summary>
		/// Creates the page in the document; the size is its width and height.
		/// </summary>
		public Page(AnotoDoc doc, PageAddress address, string name, SizeF size)
		{
			Inner = doc.Inner.CreatePage(address.ToString(), name, size.Width, size.Height);
		}

		public PageAddress Address
		{
			get { return new PageAddress(Inner.GetAddress()); }
		}

		/// <summary>
		/// Clears the pattern from an area; the point is its left and bottom edge.
		/// </summary>
		public void AddClearPattern(PointF leftBottom, SizeF size)
		{
			Inner.AddClearPattern(leftBottom.Y, leftBottom.X, size.Width, size.Height);
		}

		/// <summary>
		/// Places an EPS image; the point is its left and bottom edge.
		/// </summary>
		public void AddImage(FileInfo epsFile, PointF leftBottom, SizeF size, float angle)
		{
			Inner.AddImage(epsFile.FullName, leftBottom.Y, leftBottom.X, size.Width, size.Height, angle);
		}

		/// <summary>
		/// Writes text at the point (left, top) in the font's name and size in points.
		/// </summary>
		public void AddText(PointF leftTop, float angle, string text, Font font, FontEncoding encoding)
		{
			Inner.AddText(leftTop.Y, leftTop.X, angle, text, font.SizeInPoints, font.Name, encoding.ToString());
		}

		public void SetPaperLayout(FileInfo backgroundEps)
		{
			Inner.SetPaperLayout(backgroundEps.FullName);
		}

		public void SetPaperPrintcode(string printCode)
		{
			Inner.SetPaperPrintCode(printCode);
		}

		public float GetWidth()
		{
			return Inner.GetWidth();
		}

		public float GetHeight()
		{
			return Inner.GetHeight();
		}
	}

	public class DrawingArea
	{
		internal Papgen.DrawingArea Inner { get; private set; }

		/// <summary>
		/// Creates a drawing area on the page; the point is its left and top edge.
		/// </summary>
		public DrawingArea(Page page, string name, PointF leftTop, SizeF size)
		{
			Inner = page.Inner.CreateDrawingArea(name, leftTop.Y, leftTop.X, size.Width, size.Height);
		}
	}

	public class Pidget
	{
		internal Papgen.Pidget Inner { get; private set; }

		/// <summary>
		/// Places the named pidget at the point (left, top); throws when the licence has no
		/// pidget of that name (or it overlaps another).
		/// </summary>
		public Pidget(Page page, string name, PointF leftTop)
		{
			Inner = page.Inner.CreatePidget(name, leftTop.Y, leftTop.X);
		}
	}
}
