using System;
using System.Collections;
using System.Diagnostics;
using log4net;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// Copies job properties under new names, applies per-identifier runtime overrides from the job
	/// data file, and then calls the wrapped processor unless it is disabled.
	/// </summary>
	internal class ForwardingProcessor : IProcessor
	{
		
		private ArrayList propMapList = new ArrayList();
		private ILog logger;
		private IProcessor processor;				
		private string identifier = "unidentified";

		public ForwardingProcessor()
		{
		}

		public ILog Logger
		{
			set {logger = value;}
		}

		/// <summary>
		/// A string that should be unique and identifying the Processor being wrapped as a ForwardingProcessor.<br/>
		/// The identifier is used for JDF - Phaster communications.
		/// </summary>
		public string Id
		{
			set { identifier = value; }
			get { return identifier; }
		}
		
		/// <summary>
		/// Sets the processor to forward processing to.
		/// </summary>
		public IProcessor Processor
		{
			set { processor = value; }
		}

		/// <summary>
		/// Sets the property mapping, a string with this syntax:<br />
		/// 	[SourceProperty]:[DestinationProperty](|[SourceProperty]:[DestinationProperty])*</br> 
		/// </summary>
		public string PropertyMapping
		{
			set
			{
				string[] pairs = value.Split('|');
				foreach (string pair in pairs) 
				{
					// Each pair must contain a ":". Anything after a second ":" is dropped.
					string[] splits = pair.Split(':');
					DictionaryEntry entry = new DictionaryEntry(splits[0], splits[1]);
					propMapList.Add(entry);
				}				
			}
		}
		
		/// <summary>
		/// Does the forwarding as specified with the properties <code>Processor</code> and the
		/// property mapping. The keys are the source property, the values are
		/// the the destination properties.
		/// </summary>
		/// <param name="job">The job</param>
		public void Process(ProcessingJob job)
		{
			// Clean job for old properties, if they are set
			for (int i = 0; i < propMapList.Count; i++) 
			{				
				DictionaryEntry kvp = (DictionaryEntry) propMapList[i];
				// Destinations are cleared first so that values left over from an earlier run are
				// not appended to. Mappings that share a destination in this list still append to
				// each other.
				if (job.HasProperty((string) kvp.Value))
				{
					job.RemoveProperty((string) kvp.Value);
				}
			}
			
			// for each propMap pair
			for (int i = 0; i < propMapList.Count; i++) 
			{				
				// Get entry				
				DictionaryEntry kvp = (DictionaryEntry) propMapList[i];
				// Get key
				string sourceProp = (string) kvp.Key;
				// Get value
				string destProp = (string) kvp.Value;
				// substitute properties
				string sourceVal = job.SubstituteWithProperties(sourceProp);				
				// If destination property is not already set
				if (!job.HasProperty(destProp)) 
				{
					// Declare 
					job.SetProperty(destProp, sourceVal);
				} 
				else 
				{
					// Append value
					job.AppendPropertyValue(destProp, sourceVal);
				}
			}
			
			bool isEnabled = true;


			// Process runtime configuration, if existing
			if (job.JobDataFileSettings.ContainsKey(identifier))
			{
				Hashtable runtimeConfig = (Hashtable)job.JobDataFileSettings[identifier];

				// Map Properties
				if (runtimeConfig.ContainsKey("propertymappings")) 
				{
					foreach (DictionaryEntry kvp in (Hashtable)runtimeConfig["propertymappings"])
					{
						string propertyName = (string) kvp.Key;
						string mapFrom = (string) kvp.Value;
						
						// Runtime mappings replace the destination, never append. They run after
						// the static mappings and can override them.
						string convertedPropertyString = job.SubstituteWithProperties(mapFrom);
						
						// Remove property, if it is already set
						if (job.HasProperty(propertyName)) 
						{
							job.RemoveProperty(propertyName);
						}

						// set it
						job.SetProperty(propertyName, convertedPropertyString);
					}
				}
				
				// Set Properties
				if (runtimeConfig.ContainsKey("properties")) 
				{
					Hashtable properties = (Hashtable)runtimeConfig["properties"];

					// Only the exact string "false" disables the processor. A missing or other
					// value leaves it enabled. The Enabled key is also stored as a job property.
					isEnabled = ((string)properties["Enabled"] == "false" ? false : true);

					foreach (DictionaryEntry kvp in properties)
					{
						string key = (string) kvp.Key;
						string value = (string) kvp.Value;

						// Remove property, if it is already set
						if (job.HasProperty(key)) 
						{
							job.RemoveProperty(key);
						}

						// set it
						job.SetProperty(key, value);
					}
				}
			}

			if (isEnabled)
				processor.Process(job);
			else
				Trace.WriteLine("ForwardingProcessor::Process(), runtime configuration set this processor (" + identifier + ") to be disabled. Doing nothing.");
		}

	}
}
