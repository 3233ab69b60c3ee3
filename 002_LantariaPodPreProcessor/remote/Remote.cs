/*
 * Defines the remoting contract shared by the manager and the service. cTransfer is served by
 * reference. Each of its methods invokes a matching event whose handler the service attaches, and
 * returns that handler's result to the remote caller. The other types are serializable, so the
 * client gets copies of them by value. Handlers have to be attached before the first client call.
 */
using System;
using System.Collections;

namespace Remote
{
	/// <summary>
	/// The object the service serves over .NET Remoting. Each call raises the event that the
	/// service's RemoteListener handles and returns what the handler gives back.
	/// </summary>
	public class cTransfer : MarshalByRefObject
	{
		/// <summary>
		/// One delegate type per remote call, each with the same parameters and return type as the
		/// method that raises it.
		/// </summary>
		public delegate kResponse del_SlaveCall(kAction action);
		public delegate kAppList del_GetAppList();
		public delegate void del_PrintForm(PrintJob printJob);
		public delegate bResponse del_DownloadApps(bool deleteApplications);
		public delegate hashTableResponse del_GetRegistrySettings();
		public delegate bResponse del_SetDefaultPrinter(string printer);
		public delegate bResponse del_SetRegistrySettings(string host, string basicAuthUsername, string basicAuthPassword,
			string proxyAddress, string proxyUsername, string proxyPassword, string proxyDomain, string proxyMode);
		public delegate bResponse del_ReloadConfig();
		public delegate bResponse del_TestConnection(string address);

		public event del_SlaveCall ev_SlaveCall;
		public event del_GetAppList ev_GetAppList;
		public event del_PrintForm ev_PrintForm;
		public event del_DownloadApps ev_DownloadApps;
		public event del_GetRegistrySettings ev_GetRegistrySettings;
		public event del_SetDefaultPrinter ev_SetDefaultPrinter;
		public event del_SetRegistrySettings ev_SetRegistrySettings;
		public event del_ReloadConfig ev_ReloadConfig;
		public event del_TestConnection ev_TestConnection;

		/// <summary>
		/// The served object lives as long as the service: no lease ends it.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}

		public kResponse SlaveCall(kAction action)
		{
			// With no handler attached the event field is null and the call throws
			// NullReferenceException. If several handlers were attached, only the last one's
			// return value would come back.
			return ev_SlaveCall(action);
		}

		public kAppList GetAppList()
		{
			return ev_GetAppList();
		}

		public void PrintForm(PrintJob printJob)
		{
			// Nothing is returned, so a failed print order reaches the caller only as an
			// exception, which the manager's print dialog catches and shows.
			ev_PrintForm(printJob);
		}

		public bResponse DownloadApps(bool deleteApplications)
		{
			return ev_DownloadApps(deleteApplications);
		}

		public hashTableResponse GetRegistrySettings()
		{
			return ev_GetRegistrySettings();
		}

		public bResponse SetDefaultPrinter(string printer)
		{
			return ev_SetDefaultPrinter(printer);
		}

		public bResponse SetRegistrySettings(string host, string basicAuthUsername, string basicAuthPassword,
			string proxyAddress, string proxyUsername, string proxyPassword, string proxyDomain, string proxyMode)
		{
			// The eight values are forwarded in the same order as the parameters, so the handler
			// must take them in this order.
			return ev_SetRegistrySettings(host, basicAuthUsername, basicAuthPassword, proxyAddress, proxyUsername, proxyPassword, proxyDomain, proxyMode);
		}

		public bResponse ReloadConfig()
		{
			return ev_ReloadConfig();
		}

		public bResponse TestConnection(string address)
		{
			return ev_TestConnection(address);
		}
	}

	[Serializable]
	public class kAction
	{
		public string s_Computer;
		public string s_Command;
	}

	[Serializable]
	public class kResponse
	{
		public string s_Result;
	}

	[Serializable]
	public class kAppList
	{
		/// <summary>
		/// Holds FormApp items; callers cast each element to FormApp.
		/// </summary>
		public ArrayList appList;
	}

	[Serializable]
	public class FormApp
	{
		public string Name;
		public string Description;
		public string Version;
		public string Modified;
		public string PatternType;
		public string DeviceType;
		/// <summary>
		/// Pages is shown in the print dialog's header; Width and Height arrive as numbers, so the
		/// client does not parse them.
		/// </summary>
		public int Pages;
		public double Width;
		public double Height;
	}

	[Serializable]
	public class hashTableResponse
	{
		/// <summary>
		/// Keys seen by callers include hostname, username, password, proxyMode, proxyUsername and
		/// defaultPrinter.
		/// </summary>
		public Hashtable hashTable;
	}

	[Serializable]
	public class bResponse
	{
		/// <summary>
		/// success reports the outcome; message can carry text to show with it.
		/// </summary>
		public bool success;
		public string message;
	}

	/// <summary>
	/// A print order from the manager: the service turns it into a print-job file in the form's
	/// inbox.
	/// </summary>
	[Serializable]
	public class PrintJob
	{
		public string appId;
		/// <summary>
		/// A printer name, or an absolute file path when toFile is set.
		/// </summary>
		public string destination;
		public int numCopies;
		public bool duplex;
		/// <summary>
		/// Set by the dialog only together with duplex.
		/// </summary>
		public bool tumble;
		public bool safeColorMode;
		public bool toFile;
		public bool pdf;
		public bool cropmarks;
		public bool offset;
		public bool rotate;
		public float paperPrintCodeSize;
	}
}
