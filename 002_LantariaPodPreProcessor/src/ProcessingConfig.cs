/*
 * Holds one named processing configuration: its description, its directory, a property table, and
 * the lists of providers, processors and post-processors that act on its jobs. Property keys are
 * lowercased when the table is assigned, so every lookup must use the lowercase key, as Pages does
 * when it counts the background files.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using log4net;
using Lantaria.Pod.PreProcessor;

namespace Lantaria.Pod.PreProcessor
{
    /// <summary>
    /// This class encapsulates a processing configuration
    /// </summary>
    internal class ProcessingConfig
    {
        private ILog logger;
        private string strCfgName;
        private string strDescription;
        /// <summary>
        /// Once Properties is set, every key is a lowercase string; the table is null until then,
        /// so Pages needs Properties assigned first.
        /// </summary>
        private IDictionary propsTable;
        private IList providerList;
        private IList processorList;
        private IList postProcessorList;
        private string appDirectory;

        /// <summary>
        /// Sets/returns the name used to identify this configuration.
        /// </summary>
        public string Name
        {
            set { strCfgName = value; }
            get { return strCfgName; }
        }

        /// <summary>
        /// Sets the description of this nozzle configuration
        /// </summary>
        public string Description
        {
            set { strDescription = value; }
            get { return strDescription; }
        }

        /// <summary>
        /// Sets the logging object to use
        /// </summary>
        public ILog Logger
        {
            set { logger = value; }
        }

        public string AppDirectory
        {
            set { appDirectory = value; }
            get { return appDirectory; }
        }

        /// <summary>
        /// Sets/returns the properties table
        /// </summary>
        public IDictionary Properties
        {
            set
            {
                // Each assignment builds a fresh table, so earlier properties are dropped rather
                // than merged, and later changes to the caller's dictionary do not reach this one.
                propsTable = new Hashtable();

                IEnumerator enumerator = value.Keys.GetEnumerator();

                // We convert every key to lower case
                while (enumerator.MoveNext())
                {
                    // Keys must be strings; any other key type makes this cast throw.
                    string key = (string)enumerator.Current;
                    // Keys that differ only in case collide: given 'Dpi' and 'DPI', the one
                    // enumerated second logs a warning and overwrites the first. The warning needs
                    // Logger to be set before Properties is assigned.
                    if (propsTable.Contains(key.ToLower()))
                    {
                        logger.Warn("ProcessingConfig::Properties_Set, This configuration " +
                            "already contains the property: " + key);
                    }
                    propsTable[key.ToLower()] = value[key];
                }           
            }
            get { return propsTable; }
        }

        /// <summary>
        /// Sets/returns the list of providers
        /// </summary>
        public IList Providers
        {
            set { providerList = value; }
            get { return providerList; }
        }

        /// <summary>
        /// Sets/returns the list of processors
        /// </summary>
        public IList Processors
        {
            set { processorList = value; }
            get { return processorList; }
        }

        /// <summary>
        /// Sets/returns the list of postprocessors
        /// </summary>
        public IList PostProcessors
        {
            set { postProcessorList = value; }
            get { return postProcessorList; }
        }

        /// <summary>
        /// The number of pages in this configuration
        /// </summary>
        public int Pages
        {
            get
            {
                string bgs = (string)Properties["backgroundepsfiles"];
                if (bgs == null)
                {
                    return 0;
                }
                else
                {
                    // There is one page per '|'-separated file: 'a.eps|b.eps|c.eps' gives 3. An
                    // empty string still gives 1, since Split returns one empty part.
                    return bgs.Split('|').Length;
                }
            }
        }

        /// <summary>
        /// With Copied, PsGenPreProcessor requests patterns for a single copy whatever number of
        /// copies the job asks for.
        /// </summary>
        public enum PatternType { Copied, Unique };
    }
}
