/*
 * Loads a form description XML file and pulls out page-level settings plus one FormWidget per
 * widget element, so later processing can query them. The constructor loads the file with no XML
 * resolver and then calls ParseConfig once. ParseConfig reads each setting from the first matching
 * element anywhere in the document. Where an element is absent, the field keeps its default, such
 * as a zero size or the Unique pattern type. The widget query methods scan the list in document
 * order, and each call returns a fresh array. AddWidget and the Pages setter let callers change
 * this state after parsing.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Xml;

namespace Lantaria.Pod.PreProcessor
{
    internal class FormConfig
    {
        /// <summary>
        /// Kept after parsing and exposed through FormXML, so callers can read parts of the
        /// description that ParseConfig does not extract.
        /// </summary>
        private XmlDocument formXml;

        private double width;
        private double height;
        private ProcessingConfig.PatternType patternType;
        private string description;
        private int pages;
        private bool prepopulation, encrypted;
        private List<FormWidget> widgets;

        /// <summary>
        /// Assigned only when a DeviceSupport element exists; otherwise it keeps the enum default,
        /// Pen, the first member.
        /// </summary>
        private appTypeEnum appType;


        public FormConfig(string dtConfigFile)
        {
            formXml = new XmlDocument();
            // With a null resolver, the loader does not fetch external DTDs or entities that the
            // file references.
            formXml.XmlResolver = null;
            formXml.Load(dtConfigFile);

            ParseConfig(formXml);
        }

        void ParseConfig(XmlDocument configNode)
        {
            //FormType
            patternType = ProcessingConfig.PatternType.Unique;
            // The // XPath matches the first PatternType element at any depth in document order,
            // not only one directly under the root.
            XmlElement formTypeNode = (XmlElement)configNode.SelectSingleNode("//PatternType");
            if (formTypeNode != null)
            {
                // Only the exact text "copied" selects Copied; any other text, including other
                // casing or surrounding whitespace, falls back to Unique.
                patternType = (formTypeNode.InnerText == "copied") ? ProcessingConfig.PatternType.Copied : ProcessingConfig.PatternType.Unique;
                if (formTypeNode.Attributes["encrypted"] != null)
                {
                    // Set only when the attribute is present, so a missing attribute leaves
                    // encrypted false; only the exact value "true" turns it on.
                    encrypted = (formTypeNode.Attributes["encrypted"].Value == "true");
                }
            }

            //Width
            width=0;
            XmlElement widthNode = (XmlElement)configNode.SelectSingleNode("//Width");
            if (widthNode != null)
            {
                // Parsed with the invariant culture, like widget coordinates, so a value such as
                // "210.5" reads the same under a comma-decimal culture.
                width = Double.Parse(widthNode.InnerText, System.Globalization.CultureInfo.InvariantCulture);
            }

            //Height
            height=0;

            XmlElement heightNode = (XmlElement)configNode.SelectSingleNode("//Height");
            if (heightNode != null)
            {
                height = Double.Parse(heightNode.InnerText, System.Globalization.CultureInfo.InvariantCulture);
            }

            //Name
            XmlElement nameNode = (XmlElement)configNode.SelectSingleNode("//Name");
            if (nameNode != null)
            {
                // Without a Name element, description stays null rather than empty.
                description = nameNode.InnerText.Trim();
            }

            //Pages
            XmlElement pagesNode = (XmlElement)configNode.SelectSingleNode("//Pages");
            if (pagesNode != null)
            {
                // Int16.Parse caps the count at 32767 and throws on non-numeric text; with no
                // Pages element, pages stays 0 until the Pages setter changes it.
                pages = Int16.Parse(pagesNode.InnerText);
            }

            // Prepop is read as an attribute of the root element, not as a child element like the
            // other settings.
            XmlElement formNode = configNode.DocumentElement;

            // apa pre-pop
            prepopulation = (formNode.Attributes["prepop"] != null) && formNode.Attributes["prepop"].Value == "true";

            // Each Widget element at any depth becomes one FormWidget, whose constructor throws
            // when a required attribute is missing, so one bad widget stops the whole form from
            // loading.
            XmlNodeList widgetNodes = configNode.SelectNodes("//Widget");

            widgets = new List<FormWidget>();
            for (int i = 0; i < widgetNodes.Count; i++) {
                widgets.Add(new FormWidget(widgetNodes[i]));
            }

            // Patterns
            XmlElement devSupportNode = (XmlElement)configNode.SelectSingleNode("//DeviceSupport");
            if (devSupportNode != null)
            {
                // Pen/Tablet
                XmlElement neopenNode = (XmlElement)devSupportNode.SelectSingleNode(".//Neopen");
                // GetAttribute returns an empty string for a missing attribute, so a Neopen
                // element without enabled="true" yields Pen; Tablet is never chosen here.
                if (neopenNode != null && neopenNode.GetAttribute("enabled") == "true")
                {
                    appType = appTypeEnum.Neopen;
                }
                else
                {
                    appType = appTypeEnum.Pen;
                }
            }

        }

        public XmlDocument FormXML
        {
            get { return formXml; }
        }

        public appTypeEnum AppType
        {
            get { return appType; }
        }

        public ProcessingConfig.PatternType PatternType
        {
            get { return patternType; }
        }

        public double Width
        {
            get { return width; }
        }

        public double Height
        {
            get { return height; }
        }

        public string Description
        {
            get { return description; }
        }

        public int Pages
        {
            get { return pages; }
            set { pages = value; }
        }

        public bool Prepopulation
        {
            get { return prepopulation; }
        }

        public bool Encrypted {
            get { return encrypted; }
        }

        /// <summary>
        /// Appends without checking names, so a duplicate name stays hidden from GetWidget behind
        /// the earlier widget.
        /// </summary>
        public void AddWidget(FormWidget widget) {
            this.widgets.Add(widget);
        }

        public FormWidget[] PrepopWidgets {
        get {
            ArrayList l = new ArrayList();
            foreach (FormWidget w in this.widgets) {
                if (w.Prepop)
                    l.Add(w);
            }
            return (FormWidget[]) l.ToArray(typeof(FormWidget));
        }
}

        /// <summary>
        /// Returns the first widget in list order whose name matches exactly, case-sensitive, or
        /// null when none does.
        /// </summary>
        public FormWidget GetWidget(string name) {
            foreach (FormWidget w in this.widgets) {
                if (w.Name.Equals(name)) {
                    return w;
                }
            }
            return null;
        }

        /// <summary>
        /// Narrows GetWidgetsOnPage to prepopulated widgets; a page without any yields an empty
        /// array, not null.
        /// </summary>
        public FormWidget[] GetPrepopWidgetsOnPage(int page) {
            FormWidget[] pageWidgets = GetWidgetsOnPage(page);
            ArrayList l = new ArrayList();
            foreach (FormWidget w in pageWidgets) {
                if (w.Prepop)
                    l.Add(w);
            }
            return (FormWidget[])l.ToArray(typeof(FormWidget));
        }

        public FormWidget[] GetWidgetsOnPage(int page) {
            ArrayList l = new ArrayList();
            foreach (FormWidget w in this.widgets) {
                // Widget pages come from each widget's page attribute, which defaults to 1.
                if (w.Page == page) {
                    l.Add(w);
                }
            }
            return (FormWidget[])l.ToArray(typeof(FormWidget));
        }

        public FormWidget[] GetPidgetsOnPage(int page) {
            FormWidget[] pageWidgets = GetWidgetsOnPage(page);
            ArrayList l = new ArrayList();
            foreach (FormWidget w in pageWidgets)
            {
                // Keeps only widgets whose type is one of the three pidget types tested by
                // IsPidget.
                if (w.IsPidget()) 
                    l.Add(w);
            }
            return (FormWidget[])l.ToArray(typeof(FormWidget));
        }


        public enum appTypeEnum
        {
            Pen, Tablet, Neopen
        }

    }
}
