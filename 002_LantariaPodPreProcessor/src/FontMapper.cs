/*
 * Translates font names between three forms: a base family plus a style word, PostScript names
 * such as "Times-Bold", and Windows family names used to build fonts. MapToPSFont builds the
 * PostScript name. MapPSToItextFontName and MapToWindowsFont each turn such a name back into a
 * Windows-style name: the first by a fixed table of full names, the second by splitting off the
 * style suffix. All methods are static and keep no state.
 */
using System;
using System.Drawing;

namespace Lantaria.Pod.PreProcessor
{
    class FontMapper
    {
        public FontMapper()
        {
        }

        /// <summary>
        /// Matches exactly and case-sensitively, so "times" or "Times-Bold" return false.
        /// </summary>
        public static bool IsPSFont(string name)
        {
            return (name == "Times" || name == "Courier" || name == "Helvetica");
        }

        /// <summary>
        /// Appends a PostScript style suffix to the family name. Times always gets a suffix:
        /// ("Times","italic") gives "Times-Italic", and any unlisted style gives "Times-Roman".
        /// Every other family uses the Oblique naming and drops the suffix for regular or unknown
        /// styles: ("Helvetica","boldItalic") gives "Helvetica-BoldOblique", and
        /// ("Courier","regular") gives "Courier".
        /// </summary>
        public static string MapToPSFont(string name, string style)
        {            
            String psStyle = "";

            switch (name)
            {
                case "Times":
                    switch (style)
                    {
                        case "bold":
                            psStyle = "Bold";
                            break;
                        case "italic":
                            psStyle = "Italic";
                            break;
                        case "boldItalic":
                            psStyle = "BoldItalic";
                            break;
                        case "regluar":
                        default:
                            psStyle = "Roman";
                            break;
                    }
                    break;

                case "Courier":
                case "Helvetica":
                default:
                    switch (style)
                    {
                        case "regular":
                            break;
                        case "bold":
                            psStyle = "Bold";
                            break;
                        case "italic":
                            psStyle = "Oblique";
                            break;
                        case "boldItalic":
                            psStyle = "BoldOblique";
                            break;
                        default:
                            psStyle = "";
                            break;
                    }
                    break;
            }          

            // An empty style leaves the bare family name, with no trailing dash.
            return name + (psStyle.Length > 0 ? "-" + psStyle : "");
        }

        /// <summary>
        /// Looks up the full PostScript name, suffix included, in a fixed table. A name not in it,
        /// such as "Arial" or "Helvetica-Italic", comes back unchanged.
        /// </summary>
        public static String MapPSToItextFontName(String psFont)
        {
            String itextFont = psFont;
            switch (psFont)
            {
                // change if told so
                case "Helvetica":
                    itextFont = "Arial"; break;
                case "Helvetica-Bold":
                    itextFont = "Arial Bold"; break;
                case "Helvetica-Oblique":
                    itextFont = "Arial Italic"; break;
                case "Helvetica-BoldOblique":
                    itextFont = "Arial Bold Italic"; break;
                case "Times":
                case "Times-Roman":
                    itextFont = "Times New Roman"; break;
                case "Times-Italic":
                    itextFont = "Times New Roman Italic"; break;
                case "Times-Bold":
                    itextFont = "Times New Roman Bold"; break;
                case "Times-BoldItalic":
                    itextFont = "Times New Roman Bold Italic"; break;
                case "Courier":
                    itextFont = "Courier New"; break;
                case "Courier-Oblique":
                    itextFont = "Courier New Italic"; break;
                case "Courier-Bold":
                    itextFont = "Courier New Bold"; break;
                case "Courier-BoldOblique":
                    itextFont = "Courier New Bold Italic"; break;
            }
            // Any change means the input was one of the listed PostScript names, and that is what
            // triggers the trace warning.
            if (itextFont != psFont)
            {
                System.Diagnostics.Trace.WriteLine("FontMapper::MapPSToItextFontName, WARNING: form is still using postscript font names. Should be resaved with new designtool");
            }
            return itextFont;
        }

        /// <summary>
        /// Splits at the last dash into family and style, then maps the family. For example,
        /// "Courier-BoldOblique" becomes Courier New with Bold|Italic. A name without a dash is
        /// used whole with Regular style, and suffixes not listed, "Roman" included, also give
        /// Regular.
        /// </summary>
        public static System.Drawing.Font MapToWindowsFont(string psFont, float fontSize)
        {
            int lastDash = psFont.LastIndexOf('-');

            string windowsFont;
            string psStyle = "";
            if (lastDash == -1)                           
                windowsFont = psFont;
            else
            {
                windowsFont = psFont.Substring(0, lastDash);
                psStyle = psFont.Substring(lastDash+1);
            }

            FontStyle style;

            switch (psStyle)
            {
                case "BoldItalic":
                case "BoldOblique":
                    style = FontStyle.Bold | FontStyle.Italic;
                    break;
                case "Bold":
                    style = FontStyle.Bold;
                    break;
                case "Italic":
                case "Oblique":
                    style = FontStyle.Italic;
                    break;                   
                default:
                    style = FontStyle.Regular;
                    break;
            }

            string fontFamily = "";
            switch (windowsFont)
            {
                case "Helvetica":
                    fontFamily = "Arial";
                    break;
                case "Courier":
                    fontFamily = "Courier New";
                    break;
                case "Times-Roman":
                case "Times":
                    fontFamily = "Times New Roman";
                    break;
                default:
                    // Families not in the table pass through as given, so Windows names like
                    // "Arial" work directly.
                    fontFamily = windowsFont;
                    break;
            }

            return new System.Drawing.Font(fontFamily, fontSize, style);
        }        
    }
}
