/*
 * Installs form applications delivered by a registry and keeps them current. FetchApplications
 * asks the registry for the app list, deletes the local config files of apps no longer listed,
 * then calls FetchApplication for each id. FetchApplication passes the locally installed version
 * to the registry and installs whatever comes back. Installation unpacks base64 files from an XML
 * payload into a per-app folder under DefaultAppHomeDirectory, extracts the background archive
 * there, and writes an app_<id>.xml object-definition file into AppConfigDirectory, built from a
 * template. GetAppVersion reads that file on the next run, so both directories, Logger and
 * Registry must be set before any public method runs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using System.Xml;
using System.IO;

namespace Lantaria.Pod.PreProcessor
{
    class FormInstaller
    {
        private const int A4_HEIGHT = 990;
        private const int A4_WIDTH = 700;
        /// <summary>
        /// Parent of the per-app form folders; each installed app gets a subfolder named by its id.
        /// </summary>
        private String defaultAppHomeDir = null;        
        /// <summary>
        /// Holds one app_&lt;id&gt;.xml file per installed app; FilterApps and RemoveApplications
        /// treat every file here as an app.
        /// </summary>
        private String appConfigDir = null;
        private log4net.ILog logger = null;

        private PatternManagerRegistryImpl registry;

        public string DefaultAppHomeDirectory
        {
            get { return this.defaultAppHomeDir; }
            set { defaultAppHomeDir = value; }
        }

        public string AppConfigDirectory
        {
            get { return appConfigDir; }
            set { appConfigDir = value; }
        }

        public log4net.ILog Logger
        {
            set { logger = value; }
        }

        public PatternManagerRegistryImpl Registry
        {
            get { return registry; }
            set { registry = value; }
        }

        /// <summary>
        /// appData must hold "filedata" (UTF-8 XML bytes) plus "version" and "modified" strings.
        /// Existing files in the form folder are overwritten, not cleared first. defaultConfig is
        /// the path of the template passed on to CreateBasicConfig.
        /// </summary>
        public void InstallBase64Form(string appId, Hashtable appData, string defaultConfig)
        {
            byte[] applicationData = (byte[]) appData["filedata"];
            string appVersion = (string) appData["version"];
            string appLastModified = (string) appData["modified"];

            string formDir = DefaultAppHomeDirectory + Path.DirectorySeparatorChar + appId;            

            if (!Directory.Exists(formDir))
            {
                Directory.CreateDirectory(formDir);
            }
            else
            {
                logger.Debug("Directory already exists! (" + formDir + "). Did not create directory. Contents will be overwritten");
            }

            if (!Directory.Exists(appConfigDir))
            {
                Directory.CreateDirectory(appConfigDir);
            }

            Encoding utf8 = new UTF8Encoding();
            string appXml = utf8.GetString(applicationData);
            XmlDocument appDoc = new XmlDocument();
            // Without a resolver, external resources the payload refers to are not loaded.
            appDoc.XmlResolver = null;
            appDoc.LoadXml(appXml);
            // Each File element carries a name attribute and base64 content; a File without a name
            // attribute makes Attributes["name"] null and the lookup throws.
            XmlNodeList nodes = appDoc.SelectNodes("//File");
            foreach (XmlNode node in nodes)
            {
                string name = node.Attributes["name"].Value;
                string data = node.InnerText;
                // Elements with empty content are skipped and write no file.
                if (!String.IsNullOrEmpty(data))
                {
                    string targetFile = formDir + Path.DirectorySeparatorChar + name;
                    // Names that resolve outside the form folder, such as "..\x", are logged and
                    // skipped.
                    if (!IsInsideDirectory(formDir, targetFile))
                    {
                        logger.Warn("FormInstaller::InstallBase64Form, file name " + name + " resolves outside of " + formDir + ". Skipping.");
                        continue;
                    }
                    SaveBase64(data, targetFile);
                }
            }            

            // Read after the loop, so a config.xml delivered in the payload is the one loaded.
            string formConfigFile = formDir + Path.DirectorySeparatorChar + "config.xml";
            FormConfig formConfig = new FormConfig(formConfigFile);     

            String backgroundFile = formDir + Path.DirectorySeparatorChar + "background.eps.tar";            
            // The payload must include background.eps.tar.gz. It is gunzipped to an intermediate
            // tar, unpacked into the form folder, and then the tar is removed while the gzip file
            // stays in place.
            ZipUtils.GZipExtractFile(formDir + Path.DirectorySeparatorChar + "background.eps.tar.gz", backgroundFile);
            ZipUtils.TarExtractFile(backgroundFile, formDir);
            File.Delete(backgroundFile);

            CreateBasicConfig(appId, appVersion, appLastModified, defaultConfig, appConfigDir, formDir, formConfig);                        
        }

        /// <summary>
        /// Fills a copy of the template at defaultConfig with this app's values and saves it as
        /// app_&lt;appId&gt;.xml in appConfigDirectory. Every node selected here must exist in the
        /// template; a missing one yields null, and the following SetAttribute throws
        /// NullReferenceException.
        /// </summary>
        private void CreateBasicConfig(String appId, string appVersion, string appLastModified, string defaultConfig, String appConfigDirectory, String formConfigDirectory, FormConfig formConfig)
        {
            String appFormConfigDir = Path.GetFullPath(formConfigDirectory);
            String appFormName = formConfig.Description;
            int appFormPages = formConfig.Pages;

            XmlDocument configDoc = new XmlDocument();
            configDoc.Load(defaultConfig);
            // The template's elements live in the Spring.NET object namespace, so XPath needs the
            // "mh" prefix bound to it.
            XmlNamespaceManager configNsmgr = new XmlNamespaceManager(configDoc.NameTable);

            String springNamespace = "http://www.springframework.net";
            configNsmgr.AddNamespace("mh", springNamespace);

            XmlElement descriptionProp = (XmlElement) configDoc.SelectSingleNode("//mh:property[@name='Description']", configNsmgr);
            descriptionProp.SetAttribute("value", appFormName);

            XmlElement appObject = (XmlElement)configDoc.SelectSingleNode("//mh:object[@id='default']", configNsmgr);
            // Renaming the "default" object gives each app's definition a distinct id, e.g.
            // "app_42".
            appObject.SetAttribute("id", "app_" + appId);

            XmlElement propertiesDict = (XmlElement)configDoc.SelectSingleNode( "//mh:property[@name='Properties']/mh:dictionary", configNsmgr);
            // Created in the same namespace so that later XPath queries with the mh prefix, as in
            // GetAppVersion, find these entries.
            XmlElement versionNode = configDoc.CreateElement("entry", "http://www.springframework.net");
            versionNode.SetAttribute("key", "Version");
            versionNode.SetAttribute("value", appVersion);

            XmlElement lastModifiedNode = configDoc.CreateElement("entry", "http://www.springframework.net");
            lastModifiedNode.SetAttribute("key", "Modified");
            lastModifiedNode.SetAttribute("value", appLastModified);

            propertiesDict.AppendChild(versionNode);
            propertiesDict.AppendChild(lastModifiedNode);

            XmlElement patternType = configDoc.CreateElement("entry", "http://www.springframework.net");
            patternType.SetAttribute("key", "PatternType");
            patternType.SetAttribute("value", (formConfig.PatternType == ProcessingConfig.PatternType.Copied ? "copied" : "unique"));
            propertiesDict.AppendChild(patternType);

            XmlElement deviceType = configDoc.CreateElement("entry", "http://www.springframework.net");
            deviceType.SetAttribute("key", "DeviceType");
            deviceType.SetAttribute("value", (formConfig.AppType == FormConfig.appTypeEnum.Neopen ? "NeoLAB" : "Anoto"));
            propertiesDict.AppendChild (deviceType);

            XmlElement formWidth = configDoc.CreateElement("entry", "http://www.springframework.net");
            formWidth.SetAttribute("key", "FormWidth");
            // InvariantCulture keeps the decimal separator a dot whatever the machine locale.
            formWidth.SetAttribute("value", formConfig.Width.ToString(System.Globalization.CultureInfo.InvariantCulture));
            propertiesDict.AppendChild(formWidth);

            XmlElement formHeight = configDoc.CreateElement("entry", "http://www.springframework.net");
            formHeight.SetAttribute("key", "FormHeight");
            formHeight.SetAttribute("value", formConfig.Height.ToString(System.Globalization.CultureInfo.InvariantCulture));
            propertiesDict.AppendChild(formHeight);

            XmlElement nameProp = (XmlElement)configDoc.SelectSingleNode( "//mh:property[@name='Name']", configNsmgr);
            nameProp.SetAttribute("value", appId);

            XmlElement licenseFolderProp = (XmlElement)configDoc.SelectSingleNode("//mh:entry[@key='LicenseFolder']", configNsmgr);
            licenseFolderProp.SetAttribute("value", appFormConfigDir);

            XmlElement epsFilesProp = (XmlElement)configDoc.SelectSingleNode("//mh:entry[@key='BackgroundEpsFiles']", configNsmgr);
            // One path per page, joined by '|': two pages give
            // ".../background.1.eps|.../background.2.eps", and zero pages give an empty value.
            string[] epsFiles = new string[appFormPages];
            for (int i = 1; i <= appFormPages; i++)
            {
                epsFiles[i-1] = appFormConfigDir + Path.DirectorySeparatorChar + "background." + i + ".eps";
            }
            epsFilesProp.SetAttribute("value", string.Join("|",epsFiles));

            XmlElement formConfigProp = (XmlElement)configDoc.SelectSingleNode("//mh:entry[@key='FormConfigFile']", configNsmgr);
            formConfigProp.SetAttribute("value", appFormConfigDir + Path.DirectorySeparatorChar + "config.xml");

            XmlElement appDirProp = (XmlElement)configDoc.SelectSingleNode("//mh:entry[@key='ApplicationDirectory']", configNsmgr);
            appDirProp.SetAttribute("value", appFormConfigDir);

            string watchedFolder = appFormConfigDir + Path.DirectorySeparatorChar + "inbox";
            XmlElement watchedFolderProp = (XmlElement)configDoc.SelectSingleNode("//mh:property[@name='WatchedFolder']", configNsmgr);
            watchedFolderProp.SetAttribute("value", watchedFolder);

            // Prepopulated forms get overlay generation switched on and two forwarding processor
            // objects appended after the template's existing entries in the Processors list.
            if (formConfig.Prepopulation)
            {
                XmlElement generateOverlayProp = (XmlElement)configDoc.SelectSingleNode("//mh:entry[@key='GenerateOverlay']", configNsmgr);
                generateOverlayProp.SetAttribute("value", "true");

                XmlElement processorsPropList = (XmlElement)configDoc.SelectSingleNode("//mh:property[@name='Processors']/mh:list", configNsmgr);

                XmlElement zipGenerator = configDoc.CreateElement("object", springNamespace);
                {
                    zipGenerator.SetAttribute("type", "Lantaria.Pod.PreProcessor.ForwardingProcessor, PreProcessor");
                    zipGenerator.SetAttribute("parent", "loggable");

                    XmlElement idProp = configDoc.CreateElement("property", springNamespace);
                    zipGenerator.AppendChild(idProp);
                    {
                        idProp.SetAttribute("name", "Id");
                        idProp.SetAttribute("value", "zipGenerator");

                        XmlElement propMappingProp = configDoc.CreateElement("property", springNamespace);
                        {
                            zipGenerator.AppendChild(propMappingProp);
                            propMappingProp.SetAttribute("name", "PropertyMapping");
                            // The value names the FilesToZip and ZipFileNames job keys that
                            // TarGzipEncoder.Process reads.
                            propMappingProp.SetAttribute("value", "OverlayPsFile:FilesToZip|JobDataFile:FilesToZip|overlay.tar:ZipFileNames|prepop.xml:ZipFileNames");

                            XmlElement procRefProp = configDoc.CreateElement("property", springNamespace);
                            {
                                zipGenerator.AppendChild(procRefProp);
                                procRefProp.SetAttribute("name", "Processor");
                                procRefProp.SetAttribute("ref", "zipFileGenerator");
                            }
                        }
                    }
                }

                XmlElement overlayExporter = configDoc.CreateElement("object", springNamespace);
                {
                    overlayExporter.SetAttribute("type", "Lantaria.Pod.PreProcessor.ForwardingProcessor, PreProcessor");
                    overlayExporter.SetAttribute("parent", "loggable");

                    XmlElement idProp = configDoc.CreateElement("property", springNamespace);
                    overlayExporter.AppendChild(idProp);
                    {
                        idProp.SetAttribute("name", "Id");
                        idProp.SetAttribute("value", "overlayExporter");

                        XmlElement propMappingProp = configDoc.CreateElement("property", springNamespace);
                        {
                            overlayExporter.AppendChild(propMappingProp);
                            propMappingProp.SetAttribute("name", "PropertyMapping");
                            propMappingProp.SetAttribute("value", "ZippedFilePath:FileToForward");

                            XmlElement procRefProp = configDoc.CreateElement("property", springNamespace);
                            {
                                overlayExporter.AppendChild(procRefProp);
                                procRefProp.SetAttribute("name", "Processor");
                                procRefProp.SetAttribute("ref", "registryHttpExporter");
                            }
                        }
                    }
                }

                processorsPropList.AppendChild(zipGenerator);
                processorsPropList.AppendChild(overlayExporter);
            }
                      
            // The inbox named in WatchedFolder is created here, so it exists once the config is
            // saved.
            if (!Directory.Exists(watchedFolder))
            {
                Directory.CreateDirectory(watchedFolder);
            }

            configDoc.Save(appConfigDirectory + Path.DirectorySeparatorChar + "app_" + appId + ".xml");
        }

        /// <summary>
        /// Both paths are made absolute and the base gets exactly one trailing separator. So
        /// "C:\forms\a1" accepts "C:\forms\a1\x.eps" but rejects "C:\forms\a10\x.eps" and
        /// "C:\forms\a1\..\b.eps". The comparison ignores case.
        /// </summary>
        private static bool IsInsideDirectory(string baseDir, string path)
        {
            string fullBase = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Base64 decoding throws FormatException on malformed data before the file is opened;
        /// FileMode.Create replaces an existing file.
        /// </summary>
        private void SaveBase64(String data, String outputFileName)
        {
            byte[] layoutData = Convert.FromBase64String(data);

            FileStream fs = new FileStream(outputFileName, FileMode.Create, FileAccess.Write);
            try
            {
                BinaryWriter bw = new BinaryWriter(fs);
                bw.Write(layoutData);
                bw.Close();
            }
            finally
            {
                fs.Close();
            }
        }

        /// <summary>
        /// Reloads the form's config.xml from disk and attaches it to the job, so the job sees the
        /// files written by the latest install.
        /// </summary>
        public void updateFormConfig(String appId, ProcessingJob job){
            string formDir = DefaultAppHomeDirectory + Path.DirectorySeparatorChar + appId;
            string formConfigFile = formDir + Path.DirectorySeparatorChar + "config.xml";            

            FormConfig formConfig = new FormConfig(formConfigFile);
            job.FormConfig=formConfig;
        }



        /// <summary>
        /// Deletes every file in the config directory and every app subfolder of the home
        /// directory. Each deletion is tried on its own, so a locked file is logged and the rest
        /// are still removed.
        /// </summary>
        public void RemoveApplications()
        {
            foreach (string file in Directory.GetFiles(appConfigDir))
            {
                logger.Debug("FormInstaller::RemoveApplications(), removing app " + file);
                try
                {                    
                    File.Delete(file);                    
                }
                catch (Exception ex)
                {
                    logger.Error("FormInstaller:RemoveApplications, Unable to remove file " + file + ": " + ex.Message);
                }
            }

            

            if (Directory.Exists(defaultAppHomeDir))
            {
                foreach (string dir in Directory.GetDirectories(defaultAppHomeDir))
                {
                    logger.Debug("FormInstaller::RemoveApplications(), removing application directory " + dir);
                    try
                    {
                        Directory.Delete(dir, true);
                    }
                    catch (Exception ex)
                    {
                        logger.Error("FormInstaller:RemoveApplications, Unable to remove directory " + dir + ": " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Removes only the app_&lt;id&gt;.xml definition and leaves the app's form folder in
        /// place. Errors are logged, not thrown.
        /// </summary>
        private void DeleteApp(string id)
        {
            try
            {
                string appFile = GetFullPath(id);
                if (File.Exists(appFile))
                {
                    logger.Debug("FormInstaller::DeleteApp(), deleting app " + appFile);
                    File.Delete(appFile);
                }
            }
            catch (Exception ex)
            {
                logger.Error("FormInstaller::DeleteApp, failed to delete app " + id, ex);
            }
        }

        private string GetFullPath(string appId)
        {                      
            return Path.GetFullPath(appConfigDir + Path.DirectorySeparatorChar + "app_" + appId + ".xml");
        }

        /// <summary>
        /// Derives each id from a config file name: "...\app_42.xml" loses ".xml" and everything up
        /// to the last underscore, leaving "42". With keepExisting false it returns installed ids
        /// missing from apps; with true, those present in it.
        /// </summary>
        private string[] FilterApps(string[] apps, bool keepExisting)
        {
            List<string> filtered = new List<string>();
            List<string> appList = new List<string>(apps);

            foreach (string appFile in Directory.GetFiles(appConfigDir))
            {
                string appId = appFile.Substring(0, appFile.LastIndexOf('.'));
                appId = appId.Substring(appFile.LastIndexOf('_') + 1);
                if (appList.Contains(appId) == keepExisting)
                    filtered.Add(appId);
            }

            return filtered.ToArray();
        }

        /// <summary>
        /// Gets version of app out of config file.. If app does not exits, returns 0 to force fetching app
        /// </summary>
        /// <param name="appId"></param>
        /// <returns></returns>
        public int GetAppVersion(string appId)
        {
            XmlDocument appDoc = new XmlDocument();

            string appFile = GetFullPath(appId);

            int version = 0;

            if (File.Exists(appFile))
            {
                appDoc.Load(appFile);
                XmlNamespaceManager appNsmgr = new XmlNamespaceManager(appDoc.NameTable);
                string springNamespace = "http://www.springframework.net";
                appNsmgr.AddNamespace("mh", springNamespace);

                XmlElement versionElem = (XmlElement)appDoc.SelectSingleNode("//mh:property[@name='Properties']/mh:dictionary/mh:entry[@key='Version']", appNsmgr);
                // int.Parse throws if the Version entry is absent or not an integer, and
                // FetchApplication calls this outside its try, so such an error reaches its
                // caller.
                version = int.Parse(versionElem.Attributes["value"].Value);
            }

            return version;
        }

        public void FetchApplications()
        {
            string[] apps = registry.ListApps();

            // first remove all applications that will no longer be installed..
            string[] applicationsToRemove = FilterApps(apps, false);                        
            // Stale apps lose their definition before anything is fetched.
            foreach (string appId in applicationsToRemove)
            {
                DeleteApp(appId);
            }

            //... and fetch all new apps           
            FetchApplications(apps);            
        }

        public void FetchApplications(string[] apps)
        {
            logger.Debug("FormInstaller::FetchApplications(), entering..");           
            
            // Blank or whitespace ids are skipped. Each FetchApplication catches its own install
            // errors, so one failing app does not stop the rest.
            foreach (string appId in apps)
            {
                if (appId.Trim().Length > 0)
                {
                    FetchApplication(appId);
                }                
            }

            logger.Info("FormInstaller::FetchApplications, all forms are now up to date");
        }

        /// <summary>
        /// Main function to fetch a single application. Checks if application is up to date, if not fetches it from repository. Initial attempts to update will fail
        /// if there is no configuration at the moment of processing (fetching the form takes time!). This function will simply retry the next time.
        /// Returns the current version of the application
        /// </summary>
        /// <param name="appId"></param>
        /// <returns></returns>
        public int FetchApplication(string appId)
        {
            int localVersion = GetAppVersion(appId);
            try
            {
                // A null result installs nothing and the local version is returned; otherwise the
                // payload is installed and its version returned.
                Hashtable appData = registry.FetchApp(appId, localVersion);

                if (appData != null)
                {
                    // The template default.xml is resolved against the process's current
                    // directory.
                    InstallBase64Form(appId, appData, System.IO.Path.GetFullPath("default.xml"));
                    return int.Parse((string) appData["version"]);
                }                
            }
            catch (Exception e)
            {
                // Any failure while fetching or installing is logged, and the previously installed
                // version (0 if none) is returned, so the next run tries again.
                logger.Error("ProcessingConfigManager::FetchApplications, Unable to install application " + appId + ". Exception: " + e);
            }

            return localVersion;
        }
    }
}
