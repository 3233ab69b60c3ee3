/*
 * Exposes a .NET Remoting TCP service on the loopback address through a cTransfer object and
 * answers its events by reading and editing the Spring.NET common config file, the Windows
 * credential store and the processing configurations. StartUp registers the channel, publishes the
 * object, wires one handler per event and then copies credentials from the XML file into the
 * credential store. Logger and ConfigManager must be set before StartUp, because StartListen and
 * every handler use both. Settings changes are written to the XML file first and then applied to
 * the live objects from the Spring context, so they take effect at once and survive a restart.
 * Print requests become XML job files placed in the watched inbox folder of the matching
 * application.
 */
using System;
using System.Collections;
using System.Xml;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using Remote;

using log4net;
using log4net.Appender;
using log4net.Core;

using Spring.Context;
using Spring.Context.Support;
using Spring.Core;
using Spring.Core.IO;
using Spring.Core.TypeResolution;
using Spring.Objects;
using Spring.Objects.Factory;
using Spring.Objects.Factory.Support;

using Lantaria.Pod.PreProcessor;


namespace Lantaria.Pod.PreProcessor
{
  internal class RemoteListener
  {
    /// <summary>
    /// Remoted object whose events are routed to the handlers below; null whenever the listener is
    /// stopped.
    /// </summary>
    private cTransfer mi_Transfer;
    /// <summary>
    /// ObjRef returned by Marshal, kept so StopListen can release the published object.
    /// </summary>
    private ObjRef mi_Service;
    /// <summary>
    /// Non-null exactly while a channel is registered; IsStarted reports this.
    /// </summary>
    private TcpChannel mi_Channel;

    private ProcessingConfigManager cfgManager;
    private ILog logger;

    /// <summary>
    /// Separate Spring context built from CommonConfigFile; handlers fetch "registry",
    /// "defaultPrinter" and "formInstaller" from it and change those objects in place.
    /// </summary>
    private XmlApplicationContext xmlAppContext;

    /// <summary>
    /// Used only when StartListen runs, so a new port takes effect at the next StartUp.
    /// </summary>
    private int listeningPort = 4711;
    /// <summary>
    /// Fixed culture so decimals parse and format with a dot on any machine locale, e.g. "210.5"
    /// reads as 210.5 rather than failing or misreading.
    /// </summary>
    private System.Globalization.CultureInfo cultureInfo = new System.Globalization.CultureInfo("en-US");

    /// <summary>
    /// Each assignment rebuilds the Spring context from the file, discarding objects changed in
    /// place by earlier handler calls.
    /// </summary>
    public ProcessingConfigManager ConfigManager
    {
      set
      {
        cfgManager = value;
        xmlAppContext = new XmlApplicationContext(new string[] {cfgManager.CommonConfigFile});
      }
    }

    public ILog Logger
    {
      set
      {
        logger = value;
      }
      get
      {
        return logger;
      }
    }

    public int ListeningPort
    {
      set
      {
        listeningPort = value;
      }
    }

    public bool IsStarted
    {
      get
      {
        return mi_Channel != null;
      }
    }

    public RemoteListener()
    {
    }

    /// <summary>
    /// Releases the channel and the published object if Shutdown was never called.
    /// </summary>
    ~RemoteListener()
    {
      // cleanup
      StopListen();
    }

    public void StartUp()
    {
      logger.Info("RemoteListener::StartUp, starting remote listener");
      StartListen();
    }

    public void Shutdown()
    {
      StopListen();
    }

    /// <summary>
    /// Releases the published object, disconnects the instance so remote calls stop reaching it,
    /// then unregisters the channel; the null checks and the final clearing make repeated calls
    /// harmless.
    /// </summary>
    private void StopListen()
    {
      logger.Info("RemoteListener::StopListen, stopping listening for remote events");
      if (mi_Service != null)
      {
        RemotingServices.Unmarshal(mi_Service);
      }
      if (mi_Transfer != null)
      {
        RemotingServices.Disconnect(mi_Transfer);
      }
      if (mi_Channel != null)
      {
        ChannelServices.UnregisterChannel(mi_Channel);
      }
      mi_Service = null;
      mi_Transfer = null;
      mi_Channel = null;
    }

    private void StartListen()
    {
      // Stopping first means a restart never tries to register a second channel on the same port.
      StopListen();

      try
      {
        // Only the manager on this computer calls the service: the channel listens on the loopback address alone.
        IDictionary channelProperties = new Hashtable();
        channelProperties["port"] = listeningPort;
        channelProperties["bindTo"] = "127.0.0.1";
        // Null sink providers make the channel use its default sinks.
        mi_Channel = new TcpChannel(channelProperties, null, null);
        ChannelServices.RegisterChannel(mi_Channel, false);
        mi_Transfer = new cTransfer();
        mi_Service = RemotingServices.Marshal(mi_Transfer, "PrintProcessorService");
        // Each handler's return value is what the remote caller receives.
        mi_Transfer.ev_SlaveCall += new cTransfer.del_SlaveCall(OnMasterEvent);
        mi_Transfer.ev_GetAppList += new cTransfer.del_GetAppList(OnGetAppListEvent);
        mi_Transfer.ev_PrintForm += new cTransfer.del_PrintForm(OnPrintFormEvent);
        mi_Transfer.ev_DownloadApps += new cTransfer.del_DownloadApps(OnDownloadAppsEvent);
        mi_Transfer.ev_GetRegistrySettings += new cTransfer.del_GetRegistrySettings(OnGetRegistrySettings);
        mi_Transfer.ev_SetDefaultPrinter += new cTransfer.del_SetDefaultPrinter(OnSetDefaultPrinter);
        mi_Transfer.ev_SetRegistrySettings += new cTransfer.del_SetRegistrySettings(OnSetRegistrySettings);
        mi_Transfer.ev_ReloadConfig += new cTransfer.del_ReloadConfig(OnReloadConfig);
        mi_Transfer.ev_TestConnection += new cTransfer.del_TestConnection(OnTestConnection);

        // Runs last; if it throws, the catch below only logs, and the channel stays registered, so
        // IsStarted still reports true.
        transferXmlCredentials();
        logger.Info("RemoteListener::StartListen, successfully started listening for remote events on port " + listeningPort);
      }
      catch (Exception ex)
      {
        // Failures are only logged; StartUp returns normally either way.
        logger.Error("RemoteListener::StartListen, Error starting listening: " + ex.Message);
      }

    }

    /// <summary>
    /// Echoes the caller's command, e.g. computer "PC1" and command "ping" give "Message from
    /// [PC1]:\r\nping\r\n".
    /// </summary>
    private kResponse OnMasterEvent(kAction k_Action)
    {
      kResponse response = new kResponse();
      response.s_Result = String.Format("Message from [{0}]:\r\n{1}\r\n", k_Action.s_Computer, k_Action.s_Command);
      return (response);
    }

    /// <summary>
    /// Builds one FormApp per loaded configuration; properties that are missing come back as null
    /// strings, width and height default to 0, and a present but non-numeric size throws a
    /// FormatException to the remote caller.
    /// </summary>
    private kAppList OnGetAppListEvent()
    {
      ArrayList appList = new ArrayList();
      FormApp app;
      foreach (ProcessingConfig config in cfgManager.Configurations)
      {
        app = new FormApp();
        app.Name = config.Name;
        app.Description = config.Description;
        app.Version = (string)config.Properties["version"];
        app.Pages = config.Pages;
        app.Modified = (string)config.Properties["modified"];
        app.PatternType = (string)config.Properties["patterntype"];
        app.DeviceType = (string)config.Properties["devicetype"];
        app.Width = config.Properties.Contains("formwidth") ? double.Parse((string)config.Properties["formwidth"], cultureInfo) : 0;
        app.Height = config.Properties.Contains("formheight") ? double.Parse((string)config.Properties["formheight"], cultureInfo) : 0;

        appList.Add(app);
      }

      kAppList appResponse = new kAppList();
      appResponse.appList = appList;
      return appResponse;
    }

    /// <summary>
    /// Reads the live objects from the Spring context and the two credential-store targets, not the
    /// XML file, so it reports what is in effect now.
    /// </summary>
    private hashTableResponse OnGetRegistrySettings()
    {
      PatternManagerRegistryImpl registry = (PatternManagerRegistryImpl)xmlAppContext.GetObject("registry");
      hashTableResponse response = new hashTableResponse();
      response.hashTable = new Hashtable();

      Uri uri = new Uri(registry.Url);
      WindowsPrintAgent printAgent = (WindowsPrintAgent)xmlAppContext.GetObject("defaultPrinter");
      CredentialManagement.Credential serverCredential = new CredentialManagement.Credential
      {
        Target = "PrintProcessor"
      };
      CredentialManagement.Credential proxyCredential = new CredentialManagement.Credential
      {
        Target = "PrintProcessorProxy"
      };
      serverCredential.Load();
      proxyCredential.Load();

      response.hashTable.Add("hostname", uri.Authority);
      // Blank or null usernames become "", and missing passwords become "", so the caller always
      // gets a string; each key is added once, since Hashtable.Add throws on duplicates.
      response.hashTable.Add("username", string.IsNullOrWhiteSpace(serverCredential.Username) ? "" : serverCredential.Username);
      response.hashTable.Add("password", serverCredential.Password ?? "");
      response.hashTable.Add("defaultPrinter", printAgent.PrinterName);
      // Empty string when no appender named "logfileinfo" exists.
      response.hashTable.Add("logfile", GetLogFilePath());
      response.hashTable.Add("proxyMode", registry.ProxyMode.ToString());
      response.hashTable.Add("proxyAddress", registry.ProxyAddress);
      response.hashTable.Add("proxyUsername", string.IsNullOrWhiteSpace(proxyCredential.Username) ? "" : proxyCredential.Username);
      response.hashTable.Add("proxyPassword", proxyCredential.Password ?? "");
      response.hashTable.Add("proxyDomain", registry.ProxyDomain);

      return response;
    }

    private bResponse OnTestConnection(string address)
    {
      // Uses the static Instance of the registry class, not the "registry" object from
      // xmlAppContext.
      return new bResponse { success = PatternManagerRegistryImpl.Instance.TestConnection(address) };
    }

    /// <summary>
    /// Writes the file first so the choice persists, then updates the live print agent; if the node
    /// is missing or the save fails, the exception skips the in-memory update and success is false.
    /// </summary>
    private bResponse OnSetDefaultPrinter(string printer)
    {
      bResponse response = new bResponse();

      try
      {
        // update xml
        string xmlPath = cfgManager.CommonConfigFile;
        XmlDocument xmlDoc = new XmlDocument();
        xmlDoc.Load(xmlPath);

        XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
        // XPath 1.0 cannot match namespaced elements by bare name, so the Spring namespace is
        // bound to the prefix "ns" for every query.
        nsmgr.AddNamespace("ns", "http://www.springframework.net");

        XmlElement elm;
        elm = (XmlElement)xmlDoc.SelectSingleNode("/ns:objects/ns:object[@id='defaultPrinter']/ns:property[@name='PrinterName']", nsmgr);
        elm.SetAttribute("value", printer);
        xmlDoc.Save(xmlPath);

        // update in-memory objectfactory
        WindowsPrintAgent printAgent = (WindowsPrintAgent)xmlAppContext.GetObject("defaultPrinter");
        printAgent.PrinterName = printer;
      }
      catch (Exception ex)
      {
        logger.Error("Exception when setting default printer: " + ex.Message);

        response.success = false;
        return response;
      }
      response.success = true;
      return response;
    }

    /// <summary>
    /// Rewrites the registry object in the XML file: builds the Url from host, blanks the
    /// plain-text credential properties, stores both credential pairs in the credential store with
    /// Enterprise persistence, writes the proxy settings, saves, then updates the live registry
    /// object.
    /// </summary>
    private bResponse OnSetRegistrySettings(string host, string basicAuthUsername,
                                            string basicAuthPassword, string proxyAddress, string proxyUsername,
                                            string proxyPassword, string proxyDomain, string proxyMode)
    {
      logger.Debug("Setting Registry host to: " + host);

      bResponse response = new bResponse();

      try
      {
        // update xml
        string xmlPath = cfgManager.CommonConfigFile;
        XmlDocument xmlDoc = new XmlDocument();
        xmlDoc.Load(xmlPath);

        XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
        nsmgr.AddNamespace("ns", "http://www.springframework.net");

        XmlElement elm;
        elm = (XmlElement)xmlDoc.SelectSingleNode("/ns:objects/ns:object[@id='registry']", nsmgr);

        XmlElement urlElm;
        urlElm = (XmlElement)elm.SelectSingleNode("ns:property[@name='Url']", nsmgr);

        string url = "https://" + host + "/formidable/registry/rpc.php";
        urlElm.SetAttribute("value", url);

        // Blanking these means transferXmlCredentials at the next StartListen finds empty values
        // and leaves the stored credentials alone.
        setNodeProperty(elm, "BasicAuthUsername", "", nsmgr);
        setNodeProperty(elm, "BasicAuthPassword", "", nsmgr);
        setNodeProperty(elm, "ProxyUsername", "", nsmgr);
        setNodeProperty(elm, "ProxyPassword", "", nsmgr);
        CredentialManagement.Credential serverCredential = new CredentialManagement.Credential
        {
          Target = "PrintProcessor",
          PersistanceType = CredentialManagement.PersistanceType.Enterprise,
          Username = basicAuthUsername,
          Password = basicAuthPassword
        };
        serverCredential.Save();

        CredentialManagement.Credential proxyCredential = new CredentialManagement.Credential
        {
          Target = "PrintProcessorProxy",
          PersistanceType = CredentialManagement.PersistanceType.Enterprise,
          Username = proxyUsername,
          Password = proxyPassword
        };
        proxyCredential.Save();

        // The file keeps the raw proxyMode string, while the live object gets the mapped enum
        // below.
        setNodeProperty(elm, "ProxyMode", proxyMode, nsmgr);
        setNodeProperty(elm, "ProxyAddress", proxyAddress, nsmgr);
        setNodeProperty(elm, "ProxyDomain", proxyDomain, nsmgr);

        xmlDoc.Save(xmlPath);

        // update in-memory objectfactory
        PatternManagerRegistryImpl registry = (PatternManagerRegistryImpl)xmlAppContext.GetObject("registry");
        registry.Url = url;
        // Exact, case-sensitive match: "CUSTOM" and "NONE" map directly, anything else, including
        // "custom" or "", becomes DEFAULT.
        registry.ProxyMode = (proxyMode == "CUSTOM" ? PatternManagerRegistryImpl.ProxyModeType.CUSTOM :
                             (proxyMode == "NONE" ? PatternManagerRegistryImpl.ProxyModeType.NONE : PatternManagerRegistryImpl.ProxyModeType.DEFAULT));
        registry.ProxyAddress = proxyAddress;
        registry.ProxyDomain = proxyDomain;
        // The basic-auth pair is not copied onto the live object here; it is kept only in the
        // credential store.
        registry.ProxyUsername = proxyUsername;
        registry.ProxyPassword = proxyPassword;
      }
      catch (Exception ex)
      {
        logger.Error("Exception when setting RegistryHost: " + ex.Message);

        response.success = false;
        return response;
      }
      response.success = true;
      return response;
    }

    /// <summary>
    /// Finds the property child whose name attribute matches and sets its value, creating the
    /// element in the Spring namespace first if absent, so older files lacking a property still get
    /// one; all callers pass fixed names.
    /// </summary>
    private void setNodeProperty(XmlElement element, string propertyName, string propertyValue, XmlNamespaceManager mngr)
    {
      string path = "ns:property[@name='" + propertyName + "']";
      XmlElement property = (XmlElement)element.SelectSingleNode(path, mngr);
      if (property == null)
      {
        property = element.OwnerDocument.CreateElement("property", "http://www.springframework.net");
        property.SetAttribute("name", propertyName);
        element.AppendChild(property);
      }
      property.SetAttribute("value", propertyValue);
    }

    /// <summary>
    /// Copies credentials left in plain text in the XML file into the credential store; any of the
    /// four property nodes being absent makes GetAttribute run on null and throw, which
    /// StartListen's catch logs.
    /// </summary>
    private void transferXmlCredentials()
    {
      // If the xml file has an update that doesn't work with the applications registry, credentials are not saved
      string xmlPath = cfgManager.CommonConfigFile;
      XmlDocument xmlDoc = new XmlDocument();
      xmlDoc.Load(xmlPath);

      XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
      nsmgr.AddNamespace("ns", "http://www.springframework.net");

      XmlElement elm;
      elm = (XmlElement)xmlDoc.SelectSingleNode("/ns:objects/ns:object[@id='registry']", nsmgr);

      XmlElement usernameElm;
      usernameElm = (XmlElement)elm.SelectSingleNode("ns:property[@name='BasicAuthUsername']", nsmgr);
      XmlElement passwordElm;
      passwordElm = (XmlElement)elm.SelectSingleNode("ns:property[@name='BasicAuthPassword']", nsmgr);

      string username = usernameElm.GetAttribute("value");
      string password = passwordElm.GetAttribute("value");

      // Both values must be non-empty, e.g. a username with a blank password leaves the stored
      // credential unchanged.
      if (username != string.Empty && password != string.Empty)
      {
        CredentialManagement.Credential serverCredential = new CredentialManagement.Credential
        {
          Target = "PrintProcessor",
          PersistanceType = CredentialManagement.PersistanceType.Enterprise,
          Username = username,
          Password = password
        };
        serverCredential.Save();
      }

      XmlElement proxyUsernameElm;
      proxyUsernameElm = (XmlElement)elm.SelectSingleNode("ns:property[@name='ProxyUsername']", nsmgr);
      XmlElement proxyPasswordElm;
      proxyPasswordElm = (XmlElement)elm.SelectSingleNode("ns:property[@name='ProxyPassword']", nsmgr);

      string proxyUsername = proxyUsernameElm.GetAttribute("value");
      string proxyPassword = proxyPasswordElm.GetAttribute("value");

      if (proxyUsername != string.Empty && proxyPassword != string.Empty)
      {
        CredentialManagement.Credential proxyCredential = new CredentialManagement.Credential
        {
          Target = "PrintProcessorProxy",
          PersistanceType = CredentialManagement.PersistanceType.Enterprise,
          Username = proxyUsername,
          Password = proxyPassword
        };
        proxyCredential.Save();
      }
    }

    /// <summary>
    /// Stops the director taken from the global ContextRegistry, not from xmlAppContext, reinstalls
    /// applications and restarts it; the response carries success and, on failure, a message for
    /// the user.
    /// </summary>
    private bResponse OnDownloadAppsEvent(bool deleteApplications)
    {

      bResponse response = new bResponse();
      IApplicationContext appContext;
      appContext = ContextRegistry.GetContext();
      ProcessingDirector director = (ProcessingDirector)appContext.GetObject("director");


      director.Shutdown();

      try
      {
        // Empties the director's configuration list before the installer runs.
        director.ConfigManager.Configurations.Clear();
        FormInstaller installer = (FormInstaller)xmlAppContext.GetObject("formInstaller");

        // Remove existing applications first if requested, then download from the server
        if (deleteApplications == true)
        {
          // Removal happens before fetching so the download lands in a cleared state.
          installer.RemoveApplications();
        }
        installer.FetchApplications();

        response.success = true;
      }
      catch (System.Net.WebException ex)
      {
        response.success = false;
        if (ex.Response != null)
        {
          // Maps HTTP 401 and 404 to specific messages; other statuses, and failures without a
          // response such as DNS errors, get the generic text.
          System.Net.HttpStatusCode statusCode = ((System.Net.HttpWebResponse)ex.Response).StatusCode;
          if (statusCode == System.Net.HttpStatusCode.Unauthorized)
          {
            response.message = "Authorization against formidable registry failed. Please check username and password.";
          }
          else if (statusCode == System.Net.HttpStatusCode.NotFound)
          {
            response.message = "Could not contact formidable registry. The requested file was not found: "
              + ex.Response.ResponseUri + ". Please verify the hostname and that your formidable system is properly installed.";
          }
          else
          {
            response.message = "Unable to download applications due to error: " + ex.Message;
          }
        }
        else
        {
          response.message = "Unable to download applications due to error: " + ex.Message;
        }
      }
      catch (Exception ex)
      {
        response.success = false;
        response.message = ex.Message;
      }
      finally
      {
        // Runs on success and on every failure, so the director is always restarted after a
        // download attempt.
        ProcessingDirector.Startup(director);
      }

      return response;
    }

    /// <summary>
    /// Restarts the director so it reloads its configuration; it always reports success, and
    /// exceptions from Shutdown or Startup reach the remote caller instead.
    /// </summary>
    private bResponse OnReloadConfig()
    {
      IApplicationContext appContext;
      appContext = ContextRegistry.GetContext();
      ProcessingDirector director = (ProcessingDirector)appContext.GetObject("director");
      director.Shutdown();
      ProcessingDirector.Startup(director);

      return new bResponse
      {
        success = true
      };
    }

    /// <summary>
    /// Resolves the app's inbox, builds a settings document that enables or disables each
    /// processing object according to the job's flags, appends the form's prepopulated widget
    /// values, and moves the file into the inbox; errors after the inbox lookup are only logged.
    /// </summary>
    private void OnPrintFormEvent(PrintJob printJob)
    {
      string contextRoot = GetFormInbox(printJob.appId);
      // If we don't found contextroot, applicationid has probably been changed. Abort.
      if (contextRoot == string.Empty)
      {
        logger.Error("RemoteListener::OnPrintFormEvent, Could not find inbox for app " + printJob.appId + ". Aborting printing.");
        return;
      }

      try
      {
        XmlDocument printDoc = new XmlDocument();

        XmlDeclaration xmldecl = printDoc.CreateXmlDeclaration("1.0", "UTF-8", "yes");
        XmlElement root = printDoc.CreateElement("root");
        // DocumentElement is still null here, so the declaration is simply appended and stays
        // first; root is added at the end, after all its children are built.
        printDoc.InsertBefore(xmldecl, printDoc.DocumentElement);

        XmlElement settings = printDoc.CreateElement("settings", "http://www.velrimex.se/printprocessor");
        XmlElement processors = printDoc.CreateElement("processors", "http://www.velrimex.se/printprocessor");
        XmlElement preprocessor = printDoc.CreateElement("object", "http://www.velrimex.se/printprocessor") ;
        preprocessor.SetAttribute("ref", "psGenPreProcessor");
        XmlElement processor = printDoc.CreateElement("object", "http://www.velrimex.se/printprocessor");
        processor.SetAttribute("ref", "psGenerator");
        XmlElement winprinter = printDoc.CreateElement("object", "http://www.velrimex.se/printprocessor");
        winprinter.SetAttribute("ref", "formPrinter");
        XmlElement pdfconverter = printDoc.CreateElement("object", "http://www.velrimex.se/printprocessor");
        pdfconverter.SetAttribute("ref", "ps2pdfConverter");
        XmlElement pdfsaver = printDoc.CreateElement("object", "http://www.velrimex.se/printprocessor");
        pdfsaver.SetAttribute("ref", "pdfSaver");
        XmlElement filesaver = printDoc.CreateElement("object", "http://www.velrimex.se/printprocessor");
        filesaver.SetAttribute("ref", "psSaver");

        // The two helpers differ only in the element name, propertymapping versus property; how
        // each is applied is left to the consumer of the file.
        preprocessor.AppendChild(CreatePropertyMappingElement(printDoc, "NumCopies",  printJob.numCopies.ToString()));
        processor.AppendChild(CreatePropertyMappingElement(printDoc, "Duplex",  printJob.duplex.ToString()));
        processor.AppendChild(CreatePropertyMappingElement(printDoc, "Tumble",  printJob.tumble.ToString()));
        processor.AppendChild(CreatePropertyMappingElement(printDoc, "SafeColorMode",  printJob.safeColorMode.ToString()));
        // Routing: to file as PDF disables the printer and the PostScript saver, so the converter
        // and PDF saver write destination; to file without PDF disables the printer, converter and
        // PDF saver, so only the PostScript saver writes; otherwise all savers are off and
        // destination is the printer name.
        if (printJob.toFile)
        {
          winprinter.AppendChild(CreatePropertyElement(printDoc, "Enabled", "false"));
          processor.AppendChild(CreatePropertyElement(printDoc, "Cropmarks",  printJob.cropmarks.ToString()));
          processor.AppendChild(CreatePropertyElement(printDoc, "Offset",  printJob.offset.ToString()));
          if (printJob.pdf)
          {
            filesaver.AppendChild(CreatePropertyElement(printDoc, "Enabled", "false"));
            pdfsaver.AppendChild(CreatePropertyMappingElement(printDoc, "DestinationFile",  printJob.destination));
          }
          else
          {
            pdfconverter.AppendChild(CreatePropertyElement(printDoc, "Enabled", "false"));
            pdfsaver.AppendChild(CreatePropertyElement(printDoc, "Enabled", "false"));
            filesaver.AppendChild(CreatePropertyMappingElement(printDoc, "DestinationFile",  printJob.destination));
          }
        }
        else
        {
          filesaver.AppendChild(CreatePropertyElement(printDoc, "Enabled", "false"));
          pdfconverter.AppendChild(CreatePropertyElement(printDoc, "Enabled", "false"));
          pdfsaver.AppendChild(CreatePropertyElement(printDoc, "Enabled", "false"));
          winprinter.AppendChild(CreatePropertyElement(printDoc, "PrinterName",  printJob.destination));
        }
        processor.AppendChild(CreatePropertyElement(printDoc, "Rotate",  printJob.rotate.ToString()));
        // Formatted with the en-US culture, so 1.5 is written as "1.5", never "1,5".
        processor.AppendChild(CreatePropertyElement(printDoc, "PaperPrintCodeSize",  printJob.paperPrintCodeSize.ToString(cultureInfo.NumberFormat)));

        // Add objects to printdoc
        processors.AppendChild(pdfconverter);
        processors.AppendChild(pdfsaver);
        processors.AppendChild(filesaver);
        processors.AppendChild(winprinter);
        processors.AppendChild(preprocessor);
        processors.AppendChild(processor);
        settings.AppendChild(processors);
        root.AppendChild(settings);
        // get configuration for app
        ProcessingConfig cfg = GetConfigWithId(printJob.appId);
        // and fetch form config for prepop values
        string appDirectory = (string)cfg.Properties["applicationdirectory"];
        if (appDirectory != null)
        {
          string filename = appDirectory + Path.DirectorySeparatorChar + "config.xml";
          if (File.Exists(filename))
          {
            FormConfig formConfig = new FormConfig(filename);
            foreach (FormWidget widget in formConfig.PrepopWidgets)
            {
              // Widget names become element names directly, so a name that is not a valid XML name
              // throws and is logged by the catch below.
              XmlElement newElem = printDoc.CreateElement(widget.Name);
              newElem.AppendChild(printDoc.CreateTextNode(widget.Value));
              root.AppendChild(newElem);
            }
          }
        }
        printDoc.AppendChild(root);
        // Save xml file to inbox
        string inboxFile = contextRoot + Path.DirectorySeparatorChar + "printjob_" + DateTime.Now.Ticks + ".xml";
        // Written beside the inbox and moved in whole, so its watcher never takes a half-written file.
        string written = Path.GetDirectoryName(Path.GetFullPath(contextRoot)) + Path.DirectorySeparatorChar + Path.GetFileName(inboxFile);
        printDoc.Save(written);
        // File.Move throws if the target already exists; the catch below logs it.
        File.Move(written, inboxFile);
        logger.Debug("RemoteListener::OnPrintFormEvent(), Saved file to '" + inboxFile + "'");
      }
      catch (Exception ex)
      {
        logger.Error("Exception caught while putting xml in inbox " + contextRoot + ". " + ex);
      }
    }

    private XmlElement CreatePropertyElement(XmlDocument doc, string name, string value)
    {
      XmlElement property = doc.CreateElement("property", "http://www.velrimex.se/printprocessor");
      property.SetAttribute("name", name);
      property.SetAttribute("value", value);
      return property;
    }

    private XmlElement CreatePropertyMappingElement(XmlDocument doc, string name, string value)
    {
      XmlElement property = doc.CreateElement("propertymapping", "http://www.velrimex.se/printprocessor");
      property.SetAttribute("name", name);
      property.SetAttribute("value", value);
      return property;
    }

    #region Help methods

    /// <summary>
    /// Looks only at the first provider and returns its folder only when its exact type is
    /// FsWatcherProcessingJobDataProvider; subclasses or other providers give "", which makes the
    /// print request abort.
    /// </summary>
    private string GetFormInbox(string app)
    {
      ProcessingConfig config = GetConfigWithId(app);

      if (config == null)
      {
        logger.Error("RemoteListener::OnPrintFormEvent, Unable to find app with id '" + app + "'");
        return string.Empty;
      }

      IProcessingJobDataProvider provider = (IProcessingJobDataProvider)config.Providers[0];
      string contextRoot = string.Empty;
      if (provider.GetType() == typeof(FsWatcherProcessingJobDataProvider))
      {
        contextRoot = ((FsWatcherProcessingJobDataProvider)provider).WatchedFolder;
      }
      
      return contextRoot;
    }

    /// <summary>
    /// Case-sensitive match on Name; the first match wins if names repeat, and null is returned
    /// when none matches.
    /// </summary>
    private ProcessingConfig GetConfigWithId(string appName)
    {
      foreach (ProcessingConfig config in cfgManager.Configurations)
      {
        if (config.Name.Equals(appName))
        {
          return config;
        }
      }

      // no config found, return null
      return null;
    }

    /// <summary>
    /// Scans every appender, so if several are named "logfileinfo" the last one wins; such an
    /// appender must be a RollingFileAppender or the cast throws.
    /// </summary>
    private string GetLogFilePath()
    {
      string path = String.Empty;
      IAppender[] appenders = logger.Logger.Repository.GetAppenders();
      foreach (IAppender appender in appenders)
      {
        if (appender.Name == "logfileinfo")
        {
          RollingFileAppender fileAppender = (RollingFileAppender)appender;
          path = fileAppender.File;
        }
      }
      return path;
    }

    #endregion
  }
}
