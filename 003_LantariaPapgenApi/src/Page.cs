/*
 * Wraps a native page handle and forwards drawing and metadata calls to the papgen library: text,
 * EPS images, clear patterns, pidgets, drawing areas, print codes and a name/value app info store.
 * The user-area helpers read layout settings from a UserArea's app info (font, fontsize, offsets,
 * halign, type, size, lineheight, scalingmode and checkbox keys) and from the shared
 * Context.CurrentOrigo. They work out coordinates from these and end in AddText or AddImage, which
 * make the native calls. Native string and list getters are called twice, first for a length and
 * then to fill a buffer of that size. Most native calls treat -1 as failure and throw
 * PaperGeneratorException, while GetAppInfo turns -1 into null. Unlike License, Page never deletes
 * its native handle.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;

namespace Lantaria.PapgenApi {

  public class Page {
    /// <summary>
    /// Native page handle; HandleRef keeps this wrapper reachable for the duration of each native
    /// call.
    /// </summary>
    private HandleRef page;

    public Page(HandleRef hpage) {
      page = hpage;
    }

    public Page(IntPtr hpagePtr) {
      page = new HandleRef(this, hpagePtr);
    }

    /**
     * getAddress
     */
    public string GetAddress() {
      // A -1 from the sizing call throws; otherwise the value is the capacity for the second,
      // filling call, whose result is not checked. GetName works the same way.
      int len = Page_GetAddress(page, null, 0);
      if (len == -1) {
        throw new PaperGeneratorException(len);
      }
      StringBuilder sb = new StringBuilder(len);
      Page_GetAddress(page, sb, len);
      return sb.ToString();
    }

    /**
     * getName
     */

    public string GetName() {
      int len = Page_GetName(page, null, 0);
      if (len == -1) {
        throw new PaperGeneratorException(len);
      }
      StringBuilder sb = new StringBuilder(len);
      Page_GetName(page, sb, len);
      return sb.ToString();
    }

    /// <summary>
    /// Chosen from the lowercase scalingmode app info value and used only here to pick which
    /// user-area sizes are passed on.
    /// </summary>
    public enum ImageScalingMode {
      FIT=1, ORIGINAL=2, FIT_HEIGHT=3, FIT_WIDTH=4
    };

    /**
     * Get the file [ref:epsimagefile]from the [ref:[user area app info]],
     * and scaling mode and/or width and height.
     * >> key = scalingmode values =  {"fit", "original", "fit_width", "fit_height"} (default scalingMode = original)
     * >> key = width values = [0 - userArea width] (Optional if scale=fit (use userArea value if not set))
     * >> key = height values = [0 - userArea height] (Optional if scale=fit (use userArea value if not set))
     */
    public void AddImageToUserArea(UserArea ua, string epsImageFile) {
      // An absent or unrecognised scalingmode leaves ORIGINAL; matching is case-sensitive, so
      // "Fit" does not select FIT.
      ImageScalingMode scalingMode = ImageScalingMode.ORIGINAL;
      string scalingModeValue = ua.GetAppInfo("scalingmode");
      if (scalingModeValue != null) {
        if (scalingModeValue == "fit") {
          scalingMode = ImageScalingMode.FIT;
        } else if (scalingModeValue == "original") {
          scalingMode = ImageScalingMode.ORIGINAL;
        } else if (scalingModeValue == "fit_width") {
          scalingMode = ImageScalingMode.FIT_WIDTH;
        } else if (scalingModeValue == "fit_height") {
          scalingMode = ImageScalingMode.FIT_HEIGHT;
        }
      }
      AddImageToUserArea(ua, epsImageFile, scalingMode);
    }

    public void AddImageToUserArea(UserArea ua, string epsImageFile, ImageScalingMode scalingMode) {
      // The dimension that is not fitted is passed on as 0: FIT gives both user-area sizes,
      // FIT_WIDTH only the width, FIT_HEIGHT only the height, and ORIGINAL or any other value
      // neither.
      float width, height;
      if (scalingMode == ImageScalingMode.FIT) {
        width = ua.GetWidth();
        height = ua.GetHeight();
      } else if (scalingMode == ImageScalingMode.ORIGINAL) {
        width = height = 0;
      } else if (scalingMode == ImageScalingMode.FIT_HEIGHT) {
        height = ua.GetHeight();
        width = 0;
      } else if (scalingMode == ImageScalingMode.FIT_WIDTH) {
        width = ua.GetWidth();
        height = 0;
      } else {
        width = height = 0;
      }
      AddImageToUserArea(ua, epsImageFile, width, height);
    }

    public void AddImageToUserArea(UserArea ua, string epsImageFile, float width, float height) {
      // Images are placed by their bottom edge, which lies the user area's height below its top:
      // 100 top and 40 height places the image at 140 with a top-left origin, at 60 with a
      // bottom-left origin.
      float bottom = Context.CurrentOrigo == Context.Origo.BOTTOM_LEFT ? ua.GetTop() - ua.GetHeight() : ua.GetTop() + ua.GetHeight();
      float left = ua.GetLeft();
      AddImage(epsImageFile, bottom, left, width, height, 0);
    }

    /// <summary>
    /// Both checks run before the native call. A missing file throws FileNotFoundException, and the
    /// extension test is case-sensitive, so "logo.EPS" is rejected. A native -1 becomes
    /// PaperGeneratorException.
    /// </summary>
    public void AddImage(string epsImageFile, float bottom, float left, float width, float height, float angle) {
      if (!File.Exists(epsImageFile)) {
        throw new FileNotFoundException("Unable to add image file '" + epsImageFile + "'. File not found.");
      }
      if (!epsImageFile.EndsWith(".eps")) {
        throw new PaperGeneratorException("File name does not end with '.eps'. Other extensions are not allowed. [" + epsImageFile + "]");
      }
      int retVal = Page_AddImage(page, epsImageFile, bottom, left, width, height, angle);
      if (retVal == -1) {
        throw new PaperGeneratorException("Unknown error adding image from file [" + epsImageFile + "]!");
      }
    }

    /**
     * CreateDrawingArea
     */
    public DrawingArea CreateDrawingArea(string name, float top, float left, float width, float height) {
      IntPtr ptr = Page_CreateDrawingArea(page, name, top, left, width, height);
      return new DrawingArea(ptr);
    }

    /**
     * GetDrawingAreas
     */
    public DrawingArea[] GetDrawingAreas() {
      // Count-then-fill: the first call, with a null array, gives the count (-1 on failure), the
      // second fills an array of that length, and each handle becomes a DrawingArea. GetPidgets
      // below works the same way.
      int len = Page_GetDrawingAreas(page, null, 0);
      if (len == -1) {
        throw new PaperGeneratorException(len);
      }
      IntPtr[] arr = new IntPtr[len];
      Page_GetDrawingAreas(page, arr, len);
      DrawingArea[] da = new DrawingArea[len];
      for(int i=0; i<len; i++) {
        da[i] = new DrawingArea(arr[i]);
      }
      return da;
    }

    public void AddClearPattern() {
        // Covers the whole page, from 0,0 with the page's own width and height.
        AddClearPattern(0,0,GetWidth(), GetHeight());
    }

    /**
     * addClearPattern
     */
    public void AddClearPattern(float bottom, float left, float width, float height) {
      int retVal = Page_AddClearPattern(page, bottom, left, width, height);
      if (retVal == -1) {
        throw new PaperGeneratorException(retVal);
      }
    }

    /**
     * createPidget
     */
    public Pidget CreatePidget(string pidgetName, float top, float left) {
      // A zero pointer from native code raises PaperGeneratorException; otherwise the handle is
      // wrapped in a Pidget.
      IntPtr ptr = Page_CreatePidget(page, pidgetName, top, left);
      if (ptr == System.IntPtr.Zero) {
        throw new PaperGeneratorException("Error creating pidget '" + pidgetName + "', pidget was not found in license or intersects with any other pidget!");
      }
      return new Pidget(ptr);
    }

    /**
     * getPidgetWidth
     */
    public float GetPidgetWidth(string pidgetName) {
      // -1 is the not-found sentinel and is compared exactly as a float; GetPidgetHeight uses the
      // same rule.
      float width = Page_getPidgetWidth(page, pidgetName);
      if (width == -1) {
        throw new PaperGeneratorException("Error getting pidget width, pidget not found [" + pidgetName + "]!");
      }
      return width;
    }

    /**
     * getPidgetHeight
     */
    public float GetPidgetHeight(string pidgetName) {
      float height = Page_getPidgetHeight(page, pidgetName);
      if (height == -1) {
        throw new PaperGeneratorException("Error getting pidget height, pidget not found [" + pidgetName + "]!");
      }
      return height;
    }

    /**
     * getPidgets
     */
    public Pidget[] GetPidgets() {
      int len = Page_GetPidgets(page, null, 0);
      if (len == -1) {
        throw new PaperGeneratorException(len);
      }
      IntPtr[] arr = new IntPtr[len];
      Page_GetPidgets(page, arr, len);
      Pidget[] pidgets = new Pidget[len];
      for(int i=0; i<len; i++) {
        pidgets[i] = new Pidget(arr[i]);
      }
      return pidgets;
    }

    /**
     * getWidth
     */
    public float GetWidth() {
      return Page_GetWidth(page);
    }

    /**
     * getHeight
     */
    public float GetHeight() {
      return Page_GetHeight(page);
    }

    /**
     * setAppInfo
     */
    public void SetAppInfo(string name, string value) {
      // A native -1 throws; there is no other result to return.
      int retVal = Page_SetAppInfo(page, name, value);
      if (retVal == -1) {
        throw new PaperGeneratorException(retVal);
      }
    }

    /**
     * getAppInfo
     */
    public string GetAppInfo(string name) {
      // Failure is not thrown here: -1 from either the sizing or the filling call returns null,
      // which the helpers below read as "key not set".
      int retVal = Page_GetAppInfo(page, name, null, 0);
      if(retVal != -1) {
        StringBuilder sb = new StringBuilder(retVal);
        int err = Page_GetAppInfo(page, name, sb, retVal);
        if(err == -1) {
          return null;
        }
        return sb.ToString();
      }
      return null;
    }

    /**
     * getAppInfoAsFloat
     */
    public float GetAppInfoAsFloat(string name) {
      // 0 stands for a missing key, for an unparsable value and for an explicit "0", so callers
      // that test for 0 cannot tell these apart. Example: "12.5" gives 12.5, while "abc" is traced
      // and gives 0.
      string text = GetAppInfo(name);
      if(text == null) {
        return 0f;
      }
      float value;
      try {
        // Only sign and decimal point are accepted, so thousands separators or exponents fall back
        // to 0; the decimal separator is always '.'.
        value = float.Parse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
      } catch (Exception e) {
        Trace.Write(e.ToString());
        return 0f;
      }
      return value;
    }

    /**
     * getAppInfoAsInt
     */
    public int GetAppInfoAsInt(string name) {
      // int.Parse uses the current culture and the integer style. Any failure gives 0 without
      // tracing, just like a missing key.
      string text = GetAppInfo(name);
      if(text == null) {
        return 0;
      }
      int i;
      try {
        i = int.Parse(text);
      }
      catch (Exception) {
        return 0;
      }
      return i;
    }

    /**
     * getAppInfoName
     */
    public string GetAppInfoName(int index) {
      // Uses the same sizing-then-filling pattern, keyed by position instead of name; -1 from the
      // sizing call throws.
      int retVal = Page_GetAppInfoName(page, index, null, 0);
      if (retVal == -1) {
        throw new PaperGeneratorException(retVal);
      }
      StringBuilder sb = new StringBuilder(retVal);
      Page_GetAppInfoName(page, index, sb, retVal);
      return sb.ToString();
    }

    /**
     * getAppInfoCount
     */
    public int GetAppInfoCount() {
      return Page_GetAppInfoCount(page);
    }

    /**
     * removeAppInfo
     */
    public void RemoveAppInfo(string name) {
      int retVal = Page_RemoveAppInfo(page, name);
      if (retVal == -1) {
        throw new PaperGeneratorException(retVal);
      }
    }

    /**
     * addText, default encode "Unicode"
     */
    public void AddText(float top, float left, float angle, string text, float size, string font, string encoding) {
      // fix decimal point problem in size; always use '.'
      String sizeStr = size.ToString(new CultureInfo("en-US", false)) + "pt";
      // Example: a size of 10.5 is sent as "10.5pt" even where the current culture writes "10,5".
      // The text is marshalled as UTF-16, and a -1 return throws.
      int retVal = Page_AddTextW(page, top, left, angle, text, sizeStr, font, encoding);
      if (retVal == -1) {
        throw new PaperGeneratorException("Unknown error adding text");
      }
    }

    /// <summary>
    /// The shorter overloads and the char overloads all end in the full overload, defaulting the
    /// encoding to "Unicode".
    /// </summary>
    public void AddText(float top, float left, float angle, string text, float size, string font) {
      AddText(top, left, angle, text, size, font, "Unicode");
    }
    public void AddText(float top, float left, float angle, char textChar, float size, string font) {
      AddText(top, left, angle, textChar, size, font, "Unicode");
    }
    public void AddText(float top, float left, float angle, char textChar, float size, string font, string encoding) {
      AddText(top, left, angle, textChar.ToString(), size, font, encoding);
    }

    /**
     * Add a text using information from the useArea AppInfo.<br/>
     * The following AppInfo is used:<br/>
     * "type": "textfield" | "textarea"<br/>
     * ["font": "Helvetica"]<br/>
     * ["fontsize": "12"]<br/>
     * ["topoffset": "0"]<br/>
     * ["leftoffset": "0"]<br/>
     * ["halign": "left" | "center" | "right"]
     */
    public void AddTextToUserArea(UserArea ua, string text) {
      AddTextToUserArea(ua, text, 0, 0);
    }

    /// <summary>
    /// Wraps the text with width 0, so halign has no effect on this path, and Helvetica 12 is used
    /// unless the user area overrides them.
    /// </summary>
    public void AddTextToUserArea(UserArea ua, string text, float globalTopOffset, float globalLeftOffset) {
      AddTextToUserArea(ua, new MeasuredString(text, 0), globalTopOffset, globalLeftOffset, "Helvetica", 12);
    }

    public void AddTextToUserArea(UserArea ua, MeasuredString text, float globalTopOffset, float globalLeftOffset, string fontName, float fontSize) {
      AddTextToUserArea(ua, text, globalTopOffset, globalLeftOffset, fontName, fontSize, "Unicode");
    }

    public void AddTextToUserArea(UserArea ua, MeasuredString text, float globalTopOffset, float globalLeftOffset, string fontName, float fontSize, string encoding) {
      // Only user areas whose type is "textfield" get text; any other type, "textarea" included,
      // adds nothing here. App info overrides the font and size arguments when present and
      // non-zero, and the per-area offsets are added to the global ones.
      ua.GetWidth();
      float topOffset = 0;
      float leftOffset = 0;

      string fo = ua.GetAppInfo("font");
      if (fo != null) {
        fontName = fo;
      }

      // A fontsize of 0 or an unreadable one keeps the argument, because GetAppInfoAsFloat returns
      // 0 in both cases. The two offsets below follow the same rule.
      float foSz = ua.GetAppInfoAsFloat("fontsize");
      if (foSz != 0) {
        fontSize = foSz;
      }

      float topOff = ua.GetAppInfoAsFloat("topoffset");
      if (topOff != 0) {
        topOffset = topOff;
      }

      float leftOff = ua.GetAppInfoAsFloat("leftoffset");
      if (leftOff != 0) {
        leftOffset = leftOff;
      }

      topOffset += globalTopOffset;
      leftOffset += globalLeftOffset;

      string type = ua.GetAppInfo("type");
      if (type == "textfield") {
        string charSpace = ua.GetAppInfo("size");
        // A missing size or "x" writes the whole string in one call. Any other size is read as a
        // character count for a field with one box per character.
        if (charSpace == null || charSpace == "x") {
          float top = ua.GetTop() + topOffset;
          float left = ua.GetLeft() + leftOffset;
          string align = ua.GetAppInfo("halign");
          // Alignment needs a measured width: with width 0, or with halign missing or "left", the
          // text starts at the area's left plus offset. Example, with offsets 0: area left 50,
          // width 100 and converted text width 40 give 50 + 30 = 80 for center and 50 + 60 = 110
          // for right.
          if (text.width > 0 && align != null && align != "left") {
            float actualTextWidth = (float)UnitConversionUtils.PTToAD(text.width);
            if (align.Equals("center")) {
              left = ua.GetLeft() + leftOffset + (ua.GetWidth() - actualTextWidth) / 2;
            } else if (align.Equals("right")) {
              left = ua.GetLeft() + leftOffset + (ua.GetWidth() - actualTextWidth);
            }
          }
          AddText(top, left, 0, text.String, fontSize, fontName, encoding);
        } else {

          // A size that does not parse as an integer gives 0, and then nothing is drawn.
          int charCount = ua.GetAppInfoAsInt("size");
          if (charCount > 0) {
            // Each character gets an equal cell. Width 100 and size "5" give cells of 20, so
            // characters go at left, left+20, up to left+80, and any character past the fifth is
            // dropped.
            float charWidth = ua.GetWidth() / charCount;
            float left = ua.GetLeft() + leftOffset;
            float top = ua.GetTop() + topOffset;
            for (int i = 0; i < text.String.Length && i < charCount; i++) {
              char c = (text.String)[i];
              AddText(top, left + charWidth * i, 0, c, fontSize, fontName, encoding);
            }
          }

        }
      }
    }

    /**
     * Add a list of strings, as a block of text within the User Area, with text alignment applied,
     * as specified by the {@link UserArea} property "halign" hash value.
     * The other properties still available: "fontsize", "font".
     * and very importantly "size"
     */
    public void AddTextToTextArea(UserArea ua, ArrayList lines, float globalTopOffset, float globalLeftOffset, string fontName, float fontSize) {
        AddTextToTextArea(ua, lines, globalTopOffset, globalLeftOffset, fontName, fontSize, "Unicode");
    }

    /**
     * Add a list of strings, as a block of text within the User Area, with text alignment applied,
     * as specified by the {@link UserArea} property "halign" hash value.
     * The other properties still available: "fontsize", "font".
     * and very importantly "size"
     */
    public void AddTextToTextArea(UserArea ua, ArrayList lines, float globalTopOffset, float globalLeftOffset, string fontName, float fontSize, string encoding) {
      // Font and size come only from the arguments. App info supplies halign, lineheight and the
      // two offsets, and each line is drawn in list order.
      string align = ua.GetAppInfo("halign");
      // Lines are 27 units apart unless a non-zero lineheight is set.
      float lineHeight = 27;
      float topOffset = 0;
      float leftOffset = 0;
      float foundLineHeight = ua.GetAppInfoAsFloat("lineheight");
      if (foundLineHeight != 0) {
        lineHeight = foundLineHeight;
      }

      float topOff = ua.GetAppInfoAsFloat("topoffset");
      if (topOff != 0) {
        topOffset = topOff;
      }

      float leftOff = ua.GetAppInfoAsFloat("leftoffset");
      if (leftOff != 0) {
        leftOffset = leftOff;
      }

      topOffset += globalTopOffset;
      leftOffset += globalLeftOffset;
      for (int i = 0; i < lines.Count; i++) {
        // Every list element must be a MeasuredString; anything else makes the cast throw
        // InvalidCastException.
        string line = ((MeasuredString)lines[i]).text;
        // The measured width is in points and is converted to the unit of the user area, as for
        // text fields.
        float lineWidth = (float)UnitConversionUtils.PTToAD(((MeasuredString)lines[i]).width);
        float left = 0;
        float top = 0;
        if (Context.CurrentOrigo == Context.Origo.BOTTOM_LEFT) {
          top = ua.GetTop() - lineHeight * i + topOffset;
        }
        else if (Context.CurrentOrigo == Context.Origo.TOP_LEFT) {
          top = ua.GetTop() + lineHeight * i + topOffset;
        }
        // A missing halign means left alignment; center and right use the converted line width in
        // the same way as text fields.
        if (align == null || align.Equals("left")) {
          left = ua.GetLeft() + leftOffset;
        }
        else if (align.Equals("center")) {
          left = ua.GetLeft() + leftOffset + (ua.GetWidth() - lineWidth) / 2;
        }
        else if (align.Equals("right")) {
          left = ua.GetLeft() + leftOffset + (ua.GetWidth() - lineWidth);
        }

        AddText(top, left, 0, line, fontSize, fontName, encoding);
      }
    }

    /**
     * Checkbox for UA's
     */
    public void CheckCheckBoxUserArea(UserArea ua, Hashtable xmlFields) {
      // Hashtable implements IDictionary, so this passes through to the offset overload with zero
      // global offsets.
      CheckCheckBoxUserArea(ua, xmlFields, 0, 0);
    }

    public void CheckCheckBoxUserArea(UserArea ua, IDictionary xmlFields, float globalTopOffset, float globalLeftOffset) {
      // A field counts as checked only when its value equals this string exactly; the default is
      // "true".
      string checkedValue = ua.GetAppInfo("checkedvalue");
      if (checkedValue == null) {
        checkedValue = "true";
      }

      string checkSymbolFontName = "Helvetica";
      string checkSymbol = '\u00D7'.ToString(); // '×'
      float checkSymbolFontSize = 12;
      float topOffset = 0;
      float leftOffset = 0;

      string fo = ua.GetAppInfo("font");
      if (fo != null) {
        checkSymbolFontName = fo;
      }
      string csymb = ua.GetAppInfo("checksymbol");
      if (csymb != null) {
        checkSymbol = csymb;
      }
      float foSz = ua.GetAppInfoAsFloat("fontsize");
      if (foSz != 0) {
        checkSymbolFontSize = foSz;
      }

      // Unlike in the text helpers, these values are taken as read (0 when absent) and then added
      // to the global offsets.
      topOffset = ua.GetAppInfoAsFloat("topoffset");
      leftOffset = ua.GetAppInfoAsFloat("leftoffset");

      topOffset += globalTopOffset;
      leftOffset += globalLeftOffset;

      float top = ua.GetTop() + topOffset;
      float left = ua.GetLeft() + leftOffset;
      string uaName = ua.GetName();
      // With a group, the field named by the group is tested, so areas that share a group but have
      // different checkedvalue settings mark only the one matching the field's value. Without a
      // group, the field named after the user area is tested. A field value that is not a string
      // makes the cast throw.
      string group = ua.GetAppInfo("group");
      if (group != null) {
        if (xmlFields.Contains(group) && (string)xmlFields[group] == checkedValue) {
          // The symbol is drawn at the area's top-left plus offsets, with the default Unicode
          // encoding.
          AddText(top, left, 0, checkSymbol, checkSymbolFontSize, checkSymbolFontName);
        }
      } else if (xmlFields.Contains(uaName) && (string)xmlFields[uaName] == checkedValue) {
        // there is a field with this name and its value equals checkedValue
        AddText(top, left, 0, checkSymbol, checkSymbolFontSize, checkSymbolFontName);
      }
    }
    // Hanterar Text
    private ArrayList WrapText(string text, float boxWidth) {
      // collecting text lines
      float charWidth = 2.2f; // bara i denna app: antar konstant bokstavsbredd
      return WrapText(text, boxWidth, charWidth);
    }
    private ArrayList WrapText(string text, float boxWidth, float charWidth) {
      ArrayList ret = new ArrayList(); // line resulting array
      int boxWidthInChars;
      boxWidthInChars = (int)(boxWidth / charWidth);
      int tot = text.Length;
      int start = 0;
      // if whole text in one-liner, skip rest
      if (tot <= boxWidthInChars) {
        ret.Add(text.Trim());
        return ret;
      }
      // else collect lines (max 'boxWidthInChars' each) into ArrayList newlyCollectedLines
      while (true) {
        // if this line left, just go thru it all and end loop
        if (text.Length <= start + boxWidthInChars) {
          ret.Add(text.Substring(start).Trim());
          break;
        }
        // else: build an 'intended' boxWidthInChars long string, from (text's) start index
        string intendedLine = text.Substring(start, boxWidthInChars);
        // search that string backwards for the first blank
        int indOfFirstBlank = intendedLine.LastIndexOf(" ");
        int actualLineEnd; //END-index for actual line
        // if i couldn't find a blank, i cut hard on boundary width
        if (indOfFirstBlank <= 0) {
          actualLineEnd = start + boxWidthInChars;
        }
        // else i cut at last found blank, that is my best guess at how to cut nicely
        else {
          actualLineEnd = start + indOfFirstBlank;
        }
        // get actual/nice line
        string actualLine = text.Substring(start, (actualLineEnd - start));
        // add my actual line to array
        ret.Add(actualLine.Trim());
        // lets start (all over from here) at the end of this actual line
        start = actualLineEnd;
      }
      return ret;
    }

    /**
     * removeAllText
     */
    public void RemoveAllText() {
      Page_RemoveAllText(page);
    }

    public void SetPaperPrintCode(string printCode) {
        // The print code and its size go straight to native functions that return nothing to
        // check.
        Page_SetPaperPrintcode(page, printCode);
    }

    public void SetPaperPrintCodeSize(string size) {
        Page_SetPaperPrintcodeSize(page, size);
    }

    [DllImport("papgen", EntryPoint="Page_GetAddress")]
    private static extern int Page_GetAddress(HandleRef hPage, System.Text.StringBuilder charBuf, int size);
    [DllImport("papgen", EntryPoint="Page_GetName")]
    private static extern int Page_GetName(HandleRef hPage, System.Text.StringBuilder charBuf, int size);
    [DllImport("papgen", EntryPoint="Page_GetNameW")]
    private static extern int Page_GetNameW(HandleRef hPage, IntPtr charBuf, int size);
    [DllImport("papgen", EntryPoint="Page_SetPaperLayout")]
    private static extern int Page_SetPaperLayout(HandleRef hPage, string backgroundEps);
    [DllImport("papgen", EntryPoint="Page_AddImage")]
    private static extern int Page_AddImage(HandleRef hPage, string epsImageFile, float bottom, float left, float width, float height, float angle);
    [DllImport("papgen", EntryPoint="Page_SetImageName")]
    private static extern int Page_SetImageName(HandleRef hPage, string imageName);
    [DllImport("papgen", EntryPoint="Page_CreateDrawingArea")]
    private static extern IntPtr Page_CreateDrawingArea(HandleRef hPage, string name, float top, float left, float width, float height);
    [DllImport("papgen", EntryPoint="Page_CreateDrawingAreaW")]
    private static extern IntPtr Page_CreateDrawingAreaW(IntPtr hPage, IntPtr name, float top, float left, float width, float height);
    [DllImport("papgen", EntryPoint="Page_GetDrawingAreas")]
    private static extern int Page_GetDrawingAreas(HandleRef hPage, IntPtr[] drawingAreaHandles, int noAreas);
    [DllImport("papgen", EntryPoint="Page_AddClearPattern")]
    private static extern int Page_AddClearPattern(HandleRef hPage, float bottom, float left, float width, float height);
    [DllImport("papgen", EntryPoint="Page_CreatePidget")]
    private static extern IntPtr Page_CreatePidget(HandleRef hPage, string pidgetName, float top, float left);
    [DllImport("papgen", EntryPoint="Page_getPidgetWidth")]
    private static extern float Page_getPidgetWidth(HandleRef hPage, string pidgetName);
    [DllImport("papgen", EntryPoint="Page_getPidgetHeight")]
    private static extern float Page_getPidgetHeight(HandleRef hPage, string pidgetName);
    [DllImport("papgen", EntryPoint="Page_GetPidgets")]
    private static extern int Page_GetPidgets(HandleRef hPage, IntPtr[] pidgetHandles, int noPidgets);
    [DllImport("papgen", EntryPoint="Page_CreateColorPidget")]
    private static extern int Page_CreateColorPidget(HandleRef hPage, float top, float left, int red, int green, int blue, int size, bool graphics);
    [DllImport("papgen", EntryPoint="Page_CreateLinePidget")]
    private static extern int Page_CreateLinePidget(HandleRef jarg1, float jarg2, float jarg3, int jarg4, int jarg5, bool jarg6);
    [DllImport("papgen", EntryPoint="Page_GetWidth")]
    private static extern float Page_GetWidth(HandleRef hPage);
    [DllImport("papgen", EntryPoint="Page_GetHeight")]
    private static extern float Page_GetHeight(HandleRef hPage);
    /// <summary>
    /// Only the value is marshalled as UTF-16 here; the name uses the default string marshalling.
    /// </summary>
    [DllImport("papgen", EntryPoint="Page_SetAppInfo")]
    private static extern int Page_SetAppInfo(HandleRef hPage, string name, [MarshalAs(UnmanagedType.LPWStr)] string value);
    /// <summary>
    /// The fill buffer is marshalled as UTF-16, so app info values keep characters outside the
    /// default ANSI marshalling.
    /// </summary>
    [DllImport("papgen", EntryPoint="Page_GetAppInfo")]
    private static extern int Page_GetAppInfo(HandleRef hPage, string name, [MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder charBuf, int size);
    [DllImport("papgen", EntryPoint="Page_GetAppInfoName")]
    private static extern int Page_GetAppInfoName(HandleRef hPage, int index, System.Text.StringBuilder charBuf, int size);
    [DllImport("papgen", EntryPoint="Page_GetAppInfoCount")]
    private static extern int Page_GetAppInfoCount(HandleRef hPage);
    [DllImport("papgen", EntryPoint="Page_RemoveAppInfo")]
    private static extern int Page_RemoveAppInfo(HandleRef hPage, string name);
    [DllImport("papgen", EntryPoint="Page_AddText")]
    private static extern int Page_AddText(HandleRef hPage, float top, float left, float angle, string text, string size, string font);
    [DllImport("papgen", EntryPoint="Page_AddTextW")]
    private static extern int Page_AddTextW(HandleRef hPage, float top, float left, float angle, [MarshalAs(UnmanagedType.LPWStr)] string text, string size, string font, string encoding);
    [DllImport("papgen", EntryPoint="Page_RemoveAllText")]
    private static extern int Page_RemoveAllText(HandleRef hPage);
    [DllImport("papgen", EntryPoint="Page_SetPaperPrintcode")]
    private static extern void Page_SetPaperPrintcode(HandleRef hPage, string printCode);
    [DllImport("papgen", EntryPoint="Page_SetPaperPrintcodeSize")]
    private static extern void Page_SetPaperPrintcodeSize(HandleRef hPage, string size);

    /**
     * setPaperLayout
     */
    public void SetPaperLayout(string backgroundEps) {
      // The file must exist before the native call, and a -1 from that call throws
      // PaperGeneratorException.
      if (!File.Exists(backgroundEps)) {
        throw new FileNotFoundException("Attempted to add background file " + backgroundEps + ", but the file does not exist.");
      }

      int retVal = Page_SetPaperLayout(page, backgroundEps);
      if (retVal == -1) {
        throw new PaperGeneratorException(retVal);
      }
    }

    /**
    * createColorPidget
    */
    public void CreateColorPidget(float top, float left, int red, int green, int blue, Context.Size size, bool graphics) {
      // Context.Size is cast to its integer value for the native call; -1 throws.
      int retVal = Page_CreateColorPidget(page, top, left, red, green, blue, (int)size, graphics);
      if (retVal == -1) {
        throw new PaperGeneratorException(retVal);
      }
    }
  }
}
