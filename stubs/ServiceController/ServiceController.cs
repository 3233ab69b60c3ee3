#region

using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Threading;
using System.Xml;

#endregion

namespace PrintProcessorManager
{
	/// <summary>
	/// Stands in for the Windows service control manager, a host these machines lack: Mono's
	/// System.ServiceProcess.ServiceController throws NotImplementedException on Linux. Declared in
	/// this namespace, it is found before System.ServiceProcess's, and has the members
	/// PrintProcessorMain calls. It controls PreProcessor.exe in the folder above the manager's own
	/// (or in PREPROCESSOR_DIR, as scripts/preprocessor.sh does) under Mono's mono-service, whose lock
	/// file preprocessor.lock in that folder holds the service's pid: Start runs
	/// `mono-service -l:LOCK -d:DIR PreProcessor.exe`, Stop sends SIGTERM to that pid (mono-service
	/// then calls OnStop and removes the lock file). The status is reported as the control manager
	/// would: Stopped while no live process is named in the lock file, StopPending after Stop until
	/// that process is gone, StartPending until the service's remoting port (ListeningPort in
	/// PreProcessor.exe.config, else 4711) accepts a connection, then Running; and, as there, a Start
	/// or Stop is always followed by at least one StartPending or StopPending reading. Status is kept
	/// until Refresh. Start throws at once when there is no PreProcessor.exe to start.
	/// </summary>
	public class ServiceController
	{
		private const string ServiceExe = "PreProcessor.exe";
		private const int StartTimeoutSeconds = 30;

		private readonly string serviceDirectory;
		private readonly string lockFile;
		private ServiceControllerStatus? status;
		private ServiceControllerStatus? pendingStatus;
		private int stoppingPid;

		public ServiceController()
		{
			serviceDirectory = Environment.GetEnvironmentVariable("PREPROCESSOR_DIR");
			if (string.IsNullOrEmpty(serviceDirectory))
			{
				serviceDirectory = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
			}
			lockFile = Path.Combine(serviceDirectory, "preprocessor.lock");
		}

		/// <summary>Only the local machine (".") has a service to control.</summary>
		public string MachineName { get; set; } = ".";

		public string ServiceName { get; set; } = "";

		public ServiceControllerStatus Status
		{
			get
			{
				if (status == null)
				{
					status = queryStatus();
				}
				return status.Value;
			}
		}

		public bool CanStop
		{
			get { return Status == ServiceControllerStatus.Running; }
		}

		public void Refresh()
		{
			status = null;
		}

		public void Start()
		{
			Refresh();
			if (!File.Exists(Path.Combine(serviceDirectory, ServiceExe)))
			{
				throw new InvalidOperationException(string.Format("Cannot start service {0} on computer '{1}': {2} was not found in {3}.", ServiceName, MachineName, ServiceExe, serviceDirectory));
			}
			if (livePid() != 0)
			{
				throw new InvalidOperationException(string.Format("Cannot start service {0} on computer '{1}': an instance of the service is already running.", ServiceName, MachineName));
			}
			// mono-service refuses to start while a lock file is left over from a killed instance.
			File.Delete(lockFile);

			var startInfo = new ProcessStartInfo("mono-service",
				string.Format("\"-l:{0}\" \"-d:{1}\" {2}", lockFile, serviceDirectory, ServiceExe));
			startInfo.UseShellExecute = false;
			startInfo.WorkingDirectory = serviceDirectory;
			using (Process launcher = Process.Start(startInfo))
			{
				// The script sends the service to the background and returns at once.
				launcher.WaitForExit();
			}

			// As with the control manager, Start returns once the service process is up.
			DateTime deadline = DateTime.Now.AddSeconds(StartTimeoutSeconds);
			while (livePid() == 0)
			{
				if (DateTime.Now > deadline)
				{
					throw new InvalidOperationException(string.Format("Cannot start service {0} on computer '{1}': the service did not respond in time.", ServiceName, MachineName));
				}
				Thread.Sleep(250);
			}
			pendingStatus = ServiceControllerStatus.StartPending;
		}

		public void Stop()
		{
			Refresh();
			int pid = livePid();
			if (pid == 0)
			{
				throw new InvalidOperationException(string.Format("Cannot stop service {0} on computer '{1}': the service has not been started.", ServiceName, MachineName));
			}
			using (Process kill = Process.Start(new ProcessStartInfo("kill", pid.ToString()) { UseShellExecute = false }))
			{
				kill.WaitForExit();
				if (kill.ExitCode != 0)
				{
					throw new InvalidOperationException(string.Format("Cannot stop service {0} on computer '{1}'.", ServiceName, MachineName));
				}
			}
			stoppingPid = pid;
			pendingStatus = ServiceControllerStatus.StopPending;
		}

		/// <summary>
		/// Polls every 250 ms, with no timeout, as the control manager's does.
		/// </summary>
		public void WaitForStatus(ServiceControllerStatus desiredStatus)
		{
			Refresh();
			while (Status != desiredStatus)
			{
				Thread.Sleep(250);
				Refresh();
			}
		}

		private ServiceControllerStatus queryStatus()
		{
			ServiceControllerStatus current;
			int pid = livePid();
			if (pid == 0)
			{
				stoppingPid = 0;
				current = ServiceControllerStatus.Stopped;
			}
			else if (pid == stoppingPid)
			{
				current = ServiceControllerStatus.StopPending;
			}
			else
			{
				current = portAccepts() ? ServiceControllerStatus.Running : ServiceControllerStatus.StartPending;
			}

			// The first reading after a Start or Stop is its pending state, however quick the
			// service was, so a wait for that state can't miss it.
			if (pendingStatus != null)
			{
				current = pendingStatus.Value;
				pendingStatus = null;
			}
			return current;
		}

		/// <summary>
		/// The pid in the lock file when that process lives, else 0.
		/// </summary>
		private int livePid()
		{
			int pid;
			try
			{
				if (!int.TryParse(File.ReadAllText(lockFile).Trim(), out pid) || pid <= 0)
				{
					return 0;
				}
			}
			catch (IOException)
			{
				return 0;
			}
			try
			{
				using (Process process = Process.GetProcessById(pid))
				{
					return process.HasExited ? 0 : pid;
				}
			}
			catch (ArgumentException)
			{
				return 0;
			}
		}

		private bool portAccepts()
		{
			try
			{
				using (var client = new TcpClient())
				{
					client.Connect("localhost", listeningPort());
					return true;
				}
			}
			catch (SocketException)
			{
				return false;
			}
		}

		/// <summary>
		/// The remoting port, read from the service's config file as PrintProcessorMain does.
		/// </summary>
		private int listeningPort()
		{
			int port = 4711;
			string configFile = Path.Combine(serviceDirectory, ServiceExe + ".config");
			if (File.Exists(configFile))
			{
				var doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.Load(configFile);
				var mgr = new XmlNamespaceManager(doc.NameTable);
				mgr.AddNamespace("mh", "http://www.springframework.net");
				var node = (XmlElement) doc.SelectSingleNode(
					"//spring/mh:objects/mh:object[@id='remoteListener']/mh:property[@name='ListeningPort']", mgr);
				if (node != null)
				{
					port = int.Parse(node.GetAttribute("value"));
				}
			}
			return port;
		}
	}
}
