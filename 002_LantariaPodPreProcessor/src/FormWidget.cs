/*
 * Holds one form widget read from an XML element: its type, name, position and size, page, flags,
 * and text, checkbox or image settings. The constructor checks that type, name, top and left are
 * present, throwing otherwise, and then ParseWidgetXML copies each attribute that is present onto
 * a field. Absent attributes keep the field initializers, such as page 1, one box and gzip
 * compression. Merge runs the same parse over another element, so only what that element supplies
 * is overwritten. Most getters return fields as stored; Value, Font and CheckedValue work out
 * their result from the type or the font name.
 */
using System;
using System.Xml;
using System.Globalization;

namespace Lantaria.Pod.PreProcessor
{
    public class FormWidget
    {

        public const string TYPE_TEXTFIELD = "textfield";
        public const string TYPE_TEXTFIELDMULTI = "textfieldmulti";
        public const string TYPE_BOXED = "boxed";
        public const string TYPE_CHECKBOX = "checkbox";
        public const string TYPE_IMAGE = "image";
        public const string TYPE_SENDBOX = "sendpidget";
        public const string TYPE_STARTBOX = "startpidget";
        public const string TYPE_BARCODEBOX = "barcodepidget";
        public const string TYPE_ANOTOSTATEMENT = "anotostatement";
        public const string TYPE_HIDE_PATTERN = "hidepattern";
        public const string TYPE_DRAWINGAREA = "drawingarea";
        public const string TYPE_SIGNATURE = "signature"; 

        /// <summary>
        /// Default compression for image widgets when no compression attribute is given.
        /// </summary>
        public const string GZIP = "gzip";

        string type;
        string name;
        CultureInfo ci;
        float top;
        float left;
        float width;
        float height;
        /// <summary>
        /// Defaults hold when the attribute is absent: one box, and page 1 set by the page
        /// initializer below.
        /// </summary>
        int boxes = 1;
        bool prepop;
        float topOffset;
        float leftOffset;
        /// <summary>
        /// Initialised to empty so that Value returns "" rather than null for text widgets without
        /// defaultText.
        /// </summary>
        string defaultText = "";
        string font;
        float fontSize;
        string fontStyle = "";
        float lineSpacing;
        int page = 1;
        bool selected;
        bool sendToPc;
        string compression = GZIP;
        string checkedValue;
        string group;

        /// <summary>
        /// Checked only by the constructor; Merge skips this check, so a merged element may omit
        /// these attributes.
        /// </summary>
        string[] requiredAttributes = { "type", "name", "top", "left" };

        public FormWidget(XmlNode widgetNode)
        {
            AssertHasRequiredAttributes(widgetNode);
            ParseWidgetXML(widgetNode);
        }

        private void AssertHasRequiredAttributes(XmlNode widgetNode) {
            foreach (string attributeName in requiredAttributes) {
                if (widgetNode.Attributes.GetNamedItem(attributeName) == null) {
                    // A plain Exception naming the first missing attribute in the order listed
                    // above, e.g. "Missing required attribute:top".
                    throw new Exception("Missing required attribute:" + attributeName);
                }
            }
        }

        private void ParseWidgetXML(XmlNode widgetNode)
        {
            // Floats are parsed with en-US, so a value such as "12.5" is read with a decimal point
            // whatever the thread culture is.
            ci = new CultureInfo("en-US");

            if (widgetNode.Attributes.GetNamedItem("type") != null)
            {
                type = widgetNode.Attributes["type"].Value;
            }

            if (widgetNode.Attributes.GetNamedItem("name") != null)
            {
                name = widgetNode.Attributes["name"].Value;
            }

            if (widgetNode.Attributes.GetNamedItem("boxes") != null)
            {
                // Int32.Parse throws on non-integer text, so boxes="2.0" aborts loading the
                // widget.
                boxes = Int32.Parse(widgetNode.Attributes["boxes"].Value);
            }
            
            if (widgetNode.Attributes.GetNamedItem("page") != null)
            {
                page = Int32.Parse(widgetNode.Attributes["page"].Value);
            }

            if (widgetNode.Attributes.GetNamedItem("top") != null)
            {
                // Coordinates are stored as float, so values such as "12.75" keep their fraction.
                top = Single.Parse(getAttribute(widgetNode, "top", "0"), ci);
            }
            
            if (widgetNode.Attributes.GetNamedItem("left") != null)
            {
                left = Single.Parse(getAttribute(widgetNode, "left", "0"), ci);
            }

            if (widgetNode.Attributes.GetNamedItem("width") != null)
            {
                width = Single.Parse(getAttribute(widgetNode, "width", "0"), ci);
            }

            if (widgetNode.Attributes.GetNamedItem("height") != null)
            {
                height = Single.Parse(getAttribute(widgetNode, "height", "0"), ci);
            }

            if (widgetNode.Attributes.GetNamedItem("prepop") != null)
            {
                string prep = getAttribute(widgetNode, "prepop", "false");
                // Only the exact lowercase "true" sets the flag, and nothing here resets it to
                // false, so a later Merge with prepop="false" cannot clear it; selected and
                // sendToPc behave the same way.
                if (prep == "true")
                {
                    prepop = true;
                }
            }

            if (widgetNode.Attributes.GetNamedItem("selected") != null)
            {
                string s = getAttribute(widgetNode, "selected", "false");
                if (s == "true")
                {
                    selected = true;
                }
            }

            if (widgetNode.Attributes.GetNamedItem("sendToPc") != null)
            {
                string s = getAttribute(widgetNode, "sendToPc", "false");
                if (s == "true") {
                    sendToPc = true;
                }
            }

            // TYPE_ANOTOSTATEMENT widgets always get width 43 and height 6, overriding any width
            // or height attributes read above.
            if (type == TYPE_ANOTOSTATEMENT) {
                width = 43;
                height = 6;
            }
            else if (type == TYPE_CHECKBOX) {
                // Group and checked value are read only for checkboxes; for other types these
                // fields keep their earlier value, null unless a previous parse set them.
                if (widgetNode.Attributes.GetNamedItem("group") != null) {
                    group = getAttribute(widgetNode, "group", "");
                }
                if (widgetNode.Attributes.GetNamedItem("checkedvalue") != null) {
                    checkedValue = getAttribute(widgetNode, "checkedvalue", "true");
                }
            }
            else if (type == TYPE_IMAGE) {
                if (widgetNode.Attributes.GetNamedItem("compression") != null) {
                    // Only image widgets read compression; all others keep GZIP.
                    compression = getAttribute(widgetNode, "compression", GZIP);
                }
            }

            if (widgetNode.Attributes.GetNamedItem("offsetX") != null)
            {
                // offsetX feeds leftOffset and offsetY feeds topOffset, matching the Left and Top
                // axes.
                leftOffset = Single.Parse(getAttribute(widgetNode, "offsetX", "0"), ci);
            }

            if (widgetNode.Attributes.GetNamedItem("offsetY") != null)
            {
                topOffset = Single.Parse(getAttribute(widgetNode, "offsetY", "0"), ci);
            }

            if (widgetNode.Attributes.GetNamedItem("font") != null)
            {
                // Without a font attribute the field stays null, and the Font getter passes that
                // null to FontMapper.
                font = getAttribute(widgetNode, "font", "Helvetica");
            }

            if (widgetNode.Attributes.GetNamedItem("fontSize") != null)
            {
                // Without a fontSize attribute, fontSize stays 0; likewise lineSpacing.
                fontSize = Single.Parse(getAttribute(widgetNode, "fontSize", "12"), ci);
            }

            if (widgetNode.Attributes.GetNamedItem("fontStyle") != null)
            {
                fontStyle = getAttribute(widgetNode, "fontStyle", "");
            }

            if (widgetNode.Attributes.GetNamedItem("lineSpacing") != null)
            {
                lineSpacing = Single.Parse(getAttribute(widgetNode, "lineSpacing", "20"), ci);
            }

            if (widgetNode.Attributes.GetNamedItem("defaultText") != null) {
                defaultText = getAttribute(widgetNode, "defaultText", "");
            }

        }

        /// <summary>
        /// Parses another element over the current values: attributes it carries replace earlier
        /// ones, absent ones leave them as they are. If it carries a different type, the branch for
        /// the new type runs, but fields set for the old type are not cleared.
        /// </summary>
        public void Merge(XmlNode otherWidgetXML) {
            ParseWidgetXML(otherWidgetXML);
        }


        /// <summary>
        /// Gets an XML attribute value or the passed defaultValue
        /// </summary>
        private string getAttribute(XmlNode widgetNode, string attribute, string defaultValue)
        {
            // Returns the attribute's value when present, else defaultValue; callers above have
            // already checked presence.
            if (widgetNode.Attributes[attribute] != null && widgetNode.Attributes[attribute].Value != null)
            {
                return widgetNode.Attributes[attribute].Value;
            }
            return defaultValue;
        }

        /// <summary>The type of the widget</summary>
        public string Type {
            get {return type;}
        }

        public string Value {
            get {
                // Text types return defaultText, checkboxes return "true" or "false" from
                // selected, and image, drawing-area and signature widgets return "". Any other
                // type, including the pidget types and TYPE_ANOTOSTATEMENT, throws, and because
                // ToString uses Value it throws for those types too.
                switch (type) {
                case TYPE_TEXTFIELD:
                case TYPE_BOXED:
                case TYPE_TEXTFIELDMULTI:
                    return defaultText;
                case TYPE_CHECKBOX:
                    return (selected) ? "true" : "false";
                case TYPE_IMAGE:
                    return "";
                case TYPE_DRAWINGAREA:
                    return "";
                case TYPE_SIGNATURE:
                    return "";
                default:
                    throw new Exception("Unknown widget type: " + type);
                }
            }
        }

        public bool IsPidget() {
            // True only for the start, barcode and send pidget types.
            return (type == TYPE_STARTBOX || type == TYPE_BARCODEBOX || type == TYPE_SENDBOX);
        }

        /// <summary>The name of this widget</summary>
        public string Name
        {
            get { return name; }
        }

        /// <summary>The top edge of this widget on the page</summary>
        public float Top
        {
            get { return top; }
        }

        /// <summary>The left edge of this widget on the page</summary>
        public float Left
        {
            get { return left; }
        }

        /// <summary>The width of this widget in mm</summary>
        public float Width
        {
            get { return width; }
        }

        /// <summary>The height of this widget in mm</summary>
        public float Height
        {
            get { return height; }
        }

        /// <summary>The number of boxes for this widget</summary>
        public int Boxes
        {
            get { return boxes; }
        }

        public bool Prepop
        {
            get { return prepop; }
        }

        public float TopOffset
        {
            get { return topOffset; }
        }

        public float LeftOffset
        {
            get { return leftOffset; }
        }

        public float FontSize
        {
            get { return fontSize; }
        }

        public float LineSpacing
        {
            get { return lineSpacing; }
        }

        public string FontStyle
        {
            get { return fontStyle; }
        }

        public int Page
        {
            get { return page; }
        }

        public bool SendToPc
        {
            get { return sendToPc; }
        }

        public string Font
        {
            get {
                // Passes the stored name to FontMapper.IsPSFont and returns FontMapper's mapped
                // name when that reports true; otherwise it returns the stored name unchanged.
                if (FontMapper.IsPSFont(font))
                {
                    return FontMapper.MapPSToItextFontName(font);
                }
                else
                {
                    return font;
                }
            }
        }

        public string Compression
        {
            get {
                return compression;
            }
        }

        public string Group {
            get {
                return group;
            }
        }

        public string CheckedValue {
            get {
                // Throws for any non-checkbox type; a checkbox without a checkedvalue attribute
                // returns null.
                if (type != TYPE_CHECKBOX) {
                    throw new Exception("Widget type " + type + " does not have a CheckedValue");
                }
                return checkedValue;
            }
        }

        public override string ToString() {
            // For example, "email (2) true" for a selected checkbox named email on page 2.
            return this.Name + " (" + this.Page + ") " + this.Value;
        }
    }
}
