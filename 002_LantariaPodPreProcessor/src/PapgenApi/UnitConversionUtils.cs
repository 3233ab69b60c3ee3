/*
 * Static conversions between points, inches, millimetres, pixels and AD units, using 1 inch = 72
 * pt = 25.4 mm and 1 AD = 0.3 mm. Conversions that go through pixels depend on dpiX, which starts
 * at 72 and changes only when PixelsToInch reads the screen.
 */
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics; 

namespace Lantaria.Pod.PreProcessor.PapgenApi
{
    public class UnitConversionUtils
    {
        /// <summary>
        /// Shared static state: InchToPixels uses whatever dpiX the last PixelsToInch call stored,
        /// or 72 if there was none.
        /// </summary>
        private static float dpiX = 72, dpiY = 72;

        public static float PixelsToInch(int pixels)
        {
            // A temporary form provides a Graphics to read the screen DPI, so this needs Windows
            // Forms. Both fields are overwritten on every call, but only the X value is used.
            using (Form form = new Form())
            using (Graphics g = form.CreateGraphics())
            {
                //store screen resolution in static fields..
                dpiX = g.DpiX;
                dpiY = g.DpiY;

                float inch = pixels/ dpiX;

                Trace.WriteLine("dpix: " + dpiX + ", dpiy: " + dpiY + ", inches: " + inch + ", mm: " + InchToMM(inch) + " ad: "+ InchToAD(inch));
                return inch;
            }
        }

        /// <summary>
        /// Converts points to millimetres, then millimetres to AD units; for example, 595 pt is
        /// 8.264 in, about 209.9 mm, or about 699.7 AD.
        /// </summary>
        public static double PTToAD(double pt)
        {
            //pt -> mm
            double mm = UnitConversionUtils.PTToMM(pt);

            //mm -> AD
            return mm / .3;
        }

        public static float PTToMM(double pt) { return PTToMM((float)pt); }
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

        public static float InchToPT(float inch) { return inch * 72f; }

        public static float MMToInch(float mm)
        {
            return mm / 25.4f;
        }

        /// <summary>
        /// Only the width of the size is converted.
        /// </summary>
        public static float PixelsToMM(Size pixels)
        {
            return UnitConversionUtils.PixelsToMM(pixels.Width);
        }

        public static float PixelsToMM(int pixels)
        {
            return UnitConversionUtils.InchToMM(
                UnitConversionUtils.PixelsToInch(pixels));
        }

        /// <summary>
        /// Only the width of the size is converted, going through PixelsToMM and so through the
        /// screen DPI lookup.
        /// </summary>
        public static float PixelsToAD(Size pixels)
        {
            return UnitConversionUtils.PixelsToAD(pixels.Width);
        }

        public static float PixelsToAD(int pixels)
        {
            return UnitConversionUtils.MMToAD(UnitConversionUtils.PixelsToMM(pixels));
        }

        public static float InchToAD(float inches)
        {
            return UnitConversionUtils.MMToAD(UnitConversionUtils.InchToMM(inches));
        }

        public static float MMToAD(float mm)
        {
            return mm / .3f;
        }

        public static float InchToMM(float inches)
        {
            return inches * 25.4f;
        }

        /// <summary>
        /// Divides by 0.9878, so 100 becomes about 101.23.
        /// </summary>
        public static float OffsetToLaserCoordinates(float offsetCoord)
        {
            return offsetCoord / .9878f;
        }
    }
}
