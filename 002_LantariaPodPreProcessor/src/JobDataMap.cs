using System.Collections;
using System.Xml;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// The field values of one prepopulated document, element name to text, as PsGenPreProcessor
	/// reads them. OriginalXML is the document's prepopdocument element when the job holds several
	/// documents, otherwise null. Subclasses may add computed fields by overriding
	/// GetValue(key1, key2) and Contains.
	/// </summary>
	internal class JobDataMap
	{
		private XmlNode originalXML;
		private Hashtable prepopValues = new Hashtable();

		public XmlNode OriginalXML
		{
			get { return originalXML; }
			set { originalXML = value; }
		}

		public Hashtable PrepopValues
		{
			get { return prepopValues; }
			set { prepopValues = value; }
		}

		/// <summary>
		/// Plain lookup of a field value, null when the field is absent. It must not call the
		/// virtual form, since overrides call this one for the fields they are built from.
		/// </summary>
		public string GetValue(string key)
		{
			return (string)prepopValues[key];
		}

		/// <summary>
		/// The value of key1, or of key2 when key1 is absent. Null when neither is present.
		/// </summary>
		public virtual string GetValue(string key1, string key2)
		{
			string value = GetValue(key1);
			return (value != null || key2 == null) ? value : GetValue(key2);
		}

		public virtual bool Contains(string key)
		{
			return prepopValues.ContainsKey(key);
		}
	}
}
