/*
 * Converts lengths between pixels, inches, millimetres, typographic points and AD units, where one
 * AD is 0.3 mm. Most conversions chain through inches and millimetres. Screen DPI is read only
 * inside PixelsToInch and cached in static fields that InchToPixels then uses.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace Lantaria.PapgenApi
{
  public class UnitConversionUtils
  {
    /// <summary>
    /// The defaults of 72 apply until PixelsToInch has run once.
    /// </summary>
    private static float dpiX = 72;
    private static float dpiY = 72;

    public static float PixelsToInch(int pixels)
    {
      // A throwaway Form supplies a Graphics object whose DpiX and DpiY give the current screen
      // resolution. Both objects are disposed when the using blocks end.
      using (Form form = new Form())
      using (Graphics graphics = form.CreateGraphics())
      {
        dpiX = graphics.DpiX;
        dpiY = graphics.DpiY;

        float inches = pixels / dpiX;
        Trace.WriteLine("dpix: " + dpiX + ", dpiy: " + dpiY + ", inches: " + inches + ", mm: " + InchToMM(inches) + " ad: " + InchToAD(inches));
        return inches;
      }
    }

    public static double PTToAD(double pt)
    {
      // Example: 72 pt is 1 inch, which is 25.4 mm, and 25.4 / 0.3 gives about 84.67 AD.
      return PTToMM(pt) / 0.3;
    }

    public static float PTToMM(double pt)
    {
      return PTToMM((float) pt);
    }

    public static float PTToMM(float pt)
    {
      return InchToMM(PTToInch(pt));
    }

    public static float PTToInch(float pt)
    {
      return pt / 72;
    }

    public static float InchToPixels(float inches)
    {
      return dpiX * inches;
    }

    public static float ADToMM(float ad)
    {
      return ad * 0.3f;
    }

    public static float ADToPT(float ad)
    {
      float mm = ADToMM(ad);
      float inch = MMToInch(mm);
      return InchToPT(inch);
    }

    public static float InchToPT(float inch)
    {
      return inch * 72;
    }

    public static float MMToInch(float mm)
    {
      return mm / 25.4f;
    }

    public static float PixelsToMM(Size pixels)
    {
      // Only the width of the Size is converted; the height is ignored.
      return PixelsToMM(pixels.Width);
    }

    public static float PixelsToMM(int pixels)
    {
      return InchToMM(PixelsToInch(pixels));
    }

    public static float PixelsToAD(Size pixels)
    {
      return PixelsToAD(pixels.Width);
    }

    public static float PixelsToAD(int pixels)
    {
      return MMToAD(PixelsToMM(pixels));
    }

    public static float InchToAD(float inches)
    {
      return MMToAD(InchToMM(inches));
    }

    public static float MMToAD(float mm)
    {
      return mm / 0.3f;
    }

    public static float InchToMM(float inches)
    {
      return inches * 25.4f;
    }

    public static float OffsetToLaserCoordinates(float offsetCoord)
    {
      //divide the coordinate with the deviation factor of the measured error in offset coordinates
      //so that the laser cordinates correspond to the desired coordinates
      return offsetCoord / 0.9878f;
    }
  }
}
