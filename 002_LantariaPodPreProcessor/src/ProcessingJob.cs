using System;
using System.Collections;
using System.Globalization;
using System.Text;
using System.Xml;
using log4net;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// One job: its id, configuration name, status and retry state, and a property table with
	/// case-insensitive keys that the processing steps read and fill in. Serialize() gives the
	/// one-line form kept in the job's .pji file, and the string constructor reads it back.
	/// </summary>
	internal class ProcessingJob
	{
		public enum JobStatus { NEW, SUCCESS, FAILURE, RETRY_LATER, UPDATE_REQUIRED }

		/// <summary>
		/// A MaxRetries value that no retry count reaches.
		/// </summary>
		public const int RETRIES_UNLIMITED = -1;

		private const string VELRIMEX_NAMESPACE = "http://www.velrimex.se/printprocessor";

		private ILog logger;
		private int jobId;
		private string configName;
		private JobStatus status = JobStatus.NEW;
		private string statusMessage;
		private int retryCount;
		private int maxRetries = 3;
		private long retryTicksTimestamp;
		private Hashtable properties = new Hashtable(StringComparer.OrdinalIgnoreCase);
		private Hashtable overlayFiles = new Hashtable();
		private Hashtable overlayPdfFiles = new Hashtable();
		private Hashtable attachments = new Hashtable();
		private Hashtable jobDataFileSettings;

		public ProcessingJob(int jobId, string configName, ILog logger)
		{
			this.jobId = jobId;
			this.configName = configName;
			this.logger = logger;
		}

		/// <summary>
		/// Rebuilds a job from a line made by Serialize(). Properties come back as strings, and
		/// only those that held strings or simple values were written. A null or malformed line
		/// throws.
		/// </summary>
		public ProcessingJob(string serialized, ILog logger)
		{
			this.logger = logger;
			if (serialized == null)
				throw new ArgumentNullException("serialized");

			bool hasJobId = false;
			foreach (string item in serialized.Split('\t'))
			{
				string key, value;
				Unescape(item, out key, out value);
				switch (key)
				{
					case "JobId": jobId = int.Parse(value, CultureInfo.InvariantCulture); hasJobId = true; break;
					case "ConfigName": configName = value; break;
					case "Status": status = (JobStatus)Enum.Parse(typeof(JobStatus), value); break;
					case "StatusMessage": statusMessage = value; break;
					case "RetryCount": retryCount = int.Parse(value, CultureInfo.InvariantCulture); break;
					case "MaxRetries": maxRetries = int.Parse(value, CultureInfo.InvariantCulture); break;
					case "RetryTicksTimestamp": retryTicksTimestamp = long.Parse(value, CultureInfo.InvariantCulture); break;
					default:
						if (key == null || !key.StartsWith("$"))
							throw new FormatException("ProcessingJob: unexpected item '" + item + "' in serialized job");
						properties[key.Substring(1)] = value;
						break;
				}
			}
			if (!hasJobId || configName == null)
				throw new FormatException("ProcessingJob: serialized job lacks JobId or ConfigName");
		}

		/// <summary>
		/// One line of tab-separated name=value items: the fixed fields, then each property whose
		/// value is a string or a simple value as "$name=value". Backslash, tab, CR, LF and '='
		/// are escaped with a backslash. Other objects (FormConfig, JobData, StartTime) are left
		/// out; the steps that made them run again.
		/// </summary>
		public string Serialize()
		{
			StringBuilder sb = new StringBuilder();
			Append(sb, "JobId", jobId);
			Append(sb, "ConfigName", configName);
			Append(sb, "Status", status);
			Append(sb, "RetryCount", retryCount);
			Append(sb, "MaxRetries", maxRetries);
			Append(sb, "RetryTicksTimestamp", retryTicksTimestamp);
			if (statusMessage != null)
				Append(sb, "StatusMessage", statusMessage);
			foreach (DictionaryEntry de in properties)
			{
				if (de.Value is string || (de.Value != null && de.Value.GetType().IsPrimitive))
					Append(sb, "$" + de.Key, de.Value);
			}
			return sb.ToString();
		}

		private static void Append(StringBuilder sb, string key, object value)
		{
			if (sb.Length > 0)
				sb.Append('\t');
			sb.Append(Escape(key)).Append('=').Append(Escape(Convert.ToString(value, CultureInfo.InvariantCulture)));
		}

		private static string Escape(string s)
		{
			return s.Replace("\\", "\\\\").Replace("=", "\\=").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");
		}

		/// <summary>
		/// Splits one item at its first unescaped '=' and undoes the escapes. The key is null when
		/// there is no '='.
		/// </summary>
		private static void Unescape(string item, out string key, out string value)
		{
			StringBuilder sb = new StringBuilder();
			key = null;
			for (int i = 0; i < item.Length; i++)
			{
				char c = item[i];
				if (c == '\\' && i + 1 < item.Length)
				{
					c = item[++i];
					sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c);
				}
				else if (c == '=' && key == null)
				{
					key = sb.ToString();
					sb.Length = 0;
				}
				else
				{
					sb.Append(c);
				}
			}
			value = sb.ToString();
		}

		#region Identity, status and retries

		public int JobId
		{
			get { return jobId; }
		}

		public string ConfigName
		{
			get { return configName; }
		}

		public JobStatus Status
		{
			get { return status; }
			set { status = value; }
		}

		public string StatusMessage
		{
			get { return statusMessage; }
			set { statusMessage = value; }
		}

		public int RetryCount
		{
			get { return retryCount; }
			set { retryCount = value; }
		}

		public int MaxRetries
		{
			get { return maxRetries; }
			set { maxRetries = value; }
		}

		public long RetryTicksTimestamp
		{
			get { return retryTicksTimestamp; }
			set { retryTicksTimestamp = value; }
		}

		#endregion

		#region Properties

		/// <summary>
		/// The property table. Setting it copies the given entries into a new table with
		/// case-insensitive keys.
		/// </summary>
		public IDictionary Properties
		{
			get { return properties; }
			set
			{
				properties = new Hashtable(StringComparer.OrdinalIgnoreCase);
				OverrideProperies(value);
			}
		}

		/// <summary>
		/// Copies the given entries over the job's properties.
		/// </summary>
		public void OverrideProperies(IDictionary values)
		{
			if (values == null)
				return;
			foreach (DictionaryEntry de in values)
			{
				properties[de.Key] = de.Value;
			}
		}

		public bool HasProperty(string key)
		{
			return properties.ContainsKey(key);
		}

		public void SetProperty(string key, object value)
		{
			properties[key] = value;
		}

		public void RemoveProperty(string key)
		{
			properties.Remove(key);
		}

		/// <summary>
		/// Adds a value to a '|'-joined list, or sets it when the property is absent.
		/// </summary>
		public void AppendPropertyValue(string key, string value)
		{
			string current = GetStringProperty(key);
			SetProperty(key, current == null ? value : current + "|" + value);
		}

		/// <summary>
		/// The stored value, or null when absent.
		/// </summary>
		public object GetObjectProperty(string key)
		{
			return properties[key];
		}

		/// <summary>
		/// The value as a string (non-strings through ToString), or null when absent.
		/// </summary>
		public string GetStringProperty(string key)
		{
			object value = properties[key];
			return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The value of an int or a numeric string, 0 when absent. Other text throws.
		/// </summary>
		public int GetIntProperty(string key)
		{
			return Convert.ToInt32(properties[key], CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// True or false from a bool or from "true"/"false" in any case; defaultValue when absent
		/// or anything else.
		/// </summary>
		public bool GetBoolProperty(string key, bool defaultValue)
		{
			object value = properties[key];
			bool result;
			return (value != null && bool.TryParse(value.ToString(), out result)) ? result : defaultValue;
		}

		/// <summary>
		/// The value split at '|', or null when absent.
		/// </summary>
		public string[] GetStringArrayProperty(string key)
		{
			string value = GetStringProperty(key);
			return value == null ? null : value.Split('|');
		}

		/// <summary>
		/// Stores the array '|'-joined, the form configuration values and mapped values take.
		/// </summary>
		public void SetStringArrayProperty(string key, string[] values)
		{
			SetProperty(key, values == null ? null : string.Join("|", values));
		}

		/// <summary>
		/// The value of the property the whole string names, or the string itself when no such
		/// property exists.
		/// </summary>
		public string SubstituteWithProperties(string text)
		{
			return (text != null && properties.ContainsKey(text)) ? GetStringProperty(text) : text;
		}

		#endregion

		#region Typed accessors

		public string JobDataFile
		{
			get { return GetStringProperty("JobDataFile"); }
			set { SetProperty("JobDataFile", value); }
		}

		public string InputFilePath
		{
			get { return GetStringProperty("InputFilePath"); }
			set { SetProperty("InputFilePath", value); }
		}

		public bool IsPrinted
		{
			get { return GetBoolProperty("IsPrinted", false); }
			set { SetProperty("IsPrinted", value); }
		}

		/// <summary>
		/// The allocated pattern ids, null until allocated.
		/// </summary>
		public string[] PatternIds
		{
			get { return GetStringArrayProperty("PatternIds"); }
			set { SetStringArrayProperty("PatternIds", value); }
		}

		/// <summary>
		/// The "FormConfig" property, read from the FormConfigFile property the first time it is
		/// needed. The same object is returned on every read, so changes to it stay with the job.
		/// </summary>
		public FormConfig FormConfig
		{
			get
			{
				FormConfig formConfig = GetObjectProperty("FormConfig") as FormConfig;
				if (formConfig == null)
				{
					formConfig = new FormConfig(GetStringProperty("FormConfigFile"));
					SetProperty("FormConfig", formConfig);
				}
				return formConfig;
			}
			set { SetProperty("FormConfig", value); }
		}

		/// <summary>
		/// The "JobData" property PsGenPreProcessor sets, one map per prepopulated document.
		/// </summary>
		public JobDataMap[] PrepopDocuments
		{
			get { return (JobDataMap[])GetObjectProperty("JobData"); }
		}

		/// <summary>
		/// One label per prepopulated document (at least one): the value of the field named by the
		/// IdentifierField property, or "" when there is none.
		/// </summary>
		public string[] Labels
		{
			get
			{
				JobDataMap[] documents = PrepopDocuments;
				string identifierField = GetStringProperty("IdentifierField");
				string[] labels = new string[(documents == null || documents.Length == 0) ? 1 : documents.Length];
				for (int i = 0; i < labels.Length; i++)
				{
					string label = (identifierField != null && documents != null && i < documents.Length) ? documents[i].GetValue(identifierField) : null;
					labels[i] = label == null ? "" : label;
				}
				return labels;
			}
		}

		public int NumCopies
		{
			get { return GetObjectProperty("NumCopies") == null ? 1 : GetIntProperty("NumCopies"); }
		}

		public bool Duplex
		{
			get { return GetBoolProperty("Duplex", false); }
		}

		public bool SafeColorMode
		{
			get { return GetBoolProperty("SafeColorMode", false); }
		}

		public bool GenerateOverlay
		{
			get { return GetBoolProperty("GenerateOverlay", false); }
		}

		public bool Print
		{
			get { return GetBoolProperty("Print", true); }
		}

		public string PaperPrintCode
		{
			get
			{
				string code = GetStringProperty("PaperPrintCode");
				return code == null ? "" : code;
			}
		}

		/// <summary>
		/// Pattern id to string[] of overlay EPS files, one per page (0-based).
		/// </summary>
		public Hashtable OverlayFiles
		{
			get { return overlayFiles; }
		}

		/// <summary>
		/// Pattern id to overlay PDF file.
		/// </summary>
		public Hashtable OverlayPdfFiles
		{
			get { return overlayPdfFiles; }
		}

		/// <summary>
		/// Name in the zip to file path.
		/// </summary>
		public Hashtable Attachments
		{
			get { return attachments; }
		}

		/// <summary>
		/// The overlay EPS files of a pattern, or null when it has none.
		/// </summary>
		public string[] GetOverlayFiles(string patternId)
		{
			return (string[])overlayFiles[patternId];
		}

		/// <summary>
		/// The overlay EPS file of a pattern's page (0-based), or null when it has none.
		/// </summary>
		public string GetOverlayFile(string patternId, int page)
		{
			string[] files = GetOverlayFiles(patternId);
			return (files != null && page >= 0 && page < files.Length) ? files[page] : null;
		}

		/// <summary>
		/// The per-processor settings of the job data file's
		/// &lt;settings xmlns="http://www.velrimex.se/printprocessor"&gt;&lt;processors&gt; section: each
		/// &lt;object ref=".."&gt; gives ref to a Hashtable whose "properties" and "propertymappings"
		/// entries map the name to the value of its &lt;property&gt; and &lt;propertymapping&gt;
		/// children. Empty when the file can't be read as XML. Read once per job.
		/// </summary>
		public Hashtable JobDataFileSettings
		{
			get
			{
				if (jobDataFileSettings == null)
					jobDataFileSettings = ReadJobDataFileSettings(JobDataFile);
				return jobDataFileSettings;
			}
		}

		private Hashtable ReadJobDataFileSettings(string file)
		{
			Hashtable settings = new Hashtable();
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			try
			{
				doc.Load(file);
			}
			catch (Exception e)
			{
				logger.Warn("ProcessingJob::JobDataFileSettings, no settings read from job data file '" + file + "': " + e.Message);
				return settings;
			}

			XmlNamespaceManager nsMgr = new XmlNamespaceManager(doc.NameTable);
			nsMgr.AddNamespace("s", VELRIMEX_NAMESPACE);
			foreach (XmlElement processor in doc.SelectNodes("//s:settings/s:processors/s:object[@ref]", nsMgr))
			{
				string id = processor.GetAttribute("ref");
				Hashtable entry = (Hashtable)settings[id];
				if (entry == null)
				{
					entry = new Hashtable();
					entry["properties"] = new Hashtable();
					entry["propertymappings"] = new Hashtable();
					settings[id] = entry;
				}
				foreach (XmlElement setting in processor.SelectNodes("s:property|s:propertymapping", nsMgr))
				{
					Hashtable table = (Hashtable)entry[setting.LocalName == "property" ? "properties" : "propertymappings"];
					table[setting.GetAttribute("name")] = setting.GetAttribute("value");
				}
			}
			return settings;
		}

		#endregion
	}
}
