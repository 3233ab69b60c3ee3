/*
 * Keeps an in-memory list of ProcessingConfig objects built from Spring.NET XML contexts. StartUp
 * reads the common config file to get the FormInstaller, then loads each *.xml file in the
 * application config directory. Each file shares one context with the common file.
 * UpdateProcessingConfig has the installer fetch one application and reloads its file, replacing
 * any loaded config with the same name.
 */
using System;
using System.Collections;
using System.IO;
using Spring.Context;
using Spring.Context.Support;

namespace Lantaria.Pod.PreProcessor
{

	internal class ProcessingConfigManager
	{
		/// <summary>
		/// Holds ProcessingConfig instances only, because GetProcessingConfig and
		/// GetProcessingConfigs cast every element to that type.
		/// </summary>
		private IList configList;//<ProcessingConfig>
		
		
		private string appConfigDir = null;
		public string AppConfigDirectory
		{
			get{ return appConfigDir; }
			set{ appConfigDir = value; }
		}
		
		private string commonConfigFile=null;
		public string CommonConfigFile
		{
			get{ return commonConfigFile; }
			set{ commonConfigFile = value; }
		}

		public IList Configurations
		{
			get{ return configList;}
			set{ configList=value;}
		}
		
		private log4net.ILog logger;
		public log4net.ILog Logger
		{
			get{return logger;}
			set{logger=value;}
		}

		private FormInstaller formInstaller;
		public FormInstaller FormInstaller
		{
			get{ return formInstaller; }
			set{ formInstaller=value; }
		}
		
		public ProcessingConfigManager()
		{
			configList=new System.Collections.ArrayList();
		}
		
		
		/// <summary>
		/// CommonConfigFile must be set before this call, and so must Logger when
		/// AppConfigDirectory is set. The call also sets formInstaller, which
		/// UpdateProcessingConfig relies on.
		/// </summary>
		public void StartUp()
		{
			// common config file is mandatory
			IApplicationContext ctxCommon = new XmlApplicationContext(commonConfigFile);
			this.formInstaller = (FormInstaller)ctxCommon.GetObject("formInstaller");
			LoadProcessingConfigs();
		}
		
		//returns the number of installed forms
		public int UpdateProcessingConfig(string cfgName)
		{
			int updated = formInstaller.FetchApplication(cfgName);
			// The file name and the Spring object id differ only by extension: cfgName "survey"
			// gives app_survey.xml, and LoadProcessingConfig looks up object "app_survey" in it.
			FileInfo fi = new FileInfo( AppConfigDirectory+Path.DirectorySeparatorChar+"app_"+cfgName+".xml" );
			if( !LoadProcessingConfig( fi ) )
			{
				throw new ApplicationException("ProcessingConfigManager::UpdateProcessingConfig, Unable to load the updated application in "+fi.FullName);
			}
			
			return updated;
		}
		
		public ProcessingConfig GetProcessingConfig(string cfgName)
		{
			for(int i=0; i<configList.Count; i++)
			{
				ProcessingConfig cfg = (ProcessingConfig)configList[i];
				if( cfg.Name.Equals(cfgName) )
				{
					return cfg;
				}
			}
			
			return null;
		}
		
		public ProcessingConfig[] GetProcessingConfigs()
		{
			// Adapter wraps the plain IList so ToArray(Type) can build a new typed
			// ProcessingConfig[] from it.
			System.Collections.ArrayList list = System.Collections.ArrayList.Adapter(this.configList);
			return (ProcessingConfig[])list.ToArray(typeof(ProcessingConfig));
		}
		
		
		private void LoadProcessingConfigs()
		{
			if(appConfigDir==null)
			{
				logger.Debug("ProcessingConfigManager::LoadProcessingConfigs(), AppConfigDirectory was not set, not scanning for applications");
				return;
			}
			
			// Creating a missing directory lets GetFiles return an empty set instead of failing.
			if( ! Directory.Exists(AppConfigDirectory) )
			{
				Directory.CreateDirectory(AppConfigDirectory);
			}
			
			DirectoryInfo di = new DirectoryInfo(AppConfigDirectory);
			FileInfo[] files = di.GetFiles( "*.xml" );
			foreach(FileInfo file in files)
			{
				LoadProcessingConfig(file);
			}
		}
		
		private bool LoadProcessingConfig(FileInfo fi)
		{
			try
			{
				// Loading both files into one context lets the application file refer to objects
				// defined in the common file. The object read is named after the file without its
				// extension.
				IApplicationContext appCtx = new XmlApplicationContext( commonConfigFile, fi.FullName);
				ProcessingConfig pCfg = (ProcessingConfig)appCtx.GetObject(Path.GetFileNameWithoutExtension(fi.FullName));
				
				//first, check if we already have a ProcessingConfig with same name. If so, remove that one from memory as we will install and update it now
				foreach(ProcessingConfig loadedCfg in configList)
				{
					if(loadedCfg.Name == pCfg.Name )
					{
						logger.Debug("ProcessingConfigManager::BuildApplicationList(), found config with same name in list, replacing "+pCfg.Name);
						configList.Remove(loadedCfg);
						// Leaving the loop right after Remove is required, because enumerating an
						// ArrayList after it has been modified throws.
						break;
					}
				}
				
				//finally add the new processing config in memory
				configList.Add( pCfg );
				
			} catch ( Exception e ) {
				// A failure while building the context or reading the object is logged and
				// returned as false, and the list is left as it was.
				logger.Error("ProcessingConfigManager::BuildApplicationList, Unable to initialize application in "+fi.FullName+". Exception:"+e);
				return false;
			}
			return true;
		}
		
	}
}
