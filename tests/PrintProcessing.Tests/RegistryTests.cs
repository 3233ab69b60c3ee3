/*
 * Runs the registry server script as a child process and checks the installer, the allocation
 * step, the connection test and the licence fetch against it. RegistryServer is an xUnit class
 * fixture, so one server and one copy of its sample apps serve every test in RegistryTests, and a
 * test that edits those apps must restore them. For each test, RegistryFolder rewrites the copied
 * common.xml to the server's URL, stores the matching credential and builds the Spring context.
 * Its helpers install an app and turn a print-job file into a job the way the job manager does.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lantaria.Pod.PreProcessor;
using Spring.Context.Support;
using Xunit;

namespace PrintProcessing.Tests
{
	/// <summary>
	/// The registry stand-in (stubs/registry/start.sh) on a free port, serving a copy of its sample
	/// applications, with the user "printer" / "secret".
	/// </summary>
	public class RegistryServer : IDisposable
	{
		/// <summary>
		/// Taken from FreePort before the script starts, then passed to it with --port.
		/// </summary>
		public readonly int Port;
		public readonly string Stub;
		/// <summary>
		/// A GUID-named folder, so every fixture gets its own copy of the apps to change and
		/// restore.
		/// </summary>
		public readonly string Apps = Path.Combine(Path.GetTempPath(), "registry-apps-" + Guid.NewGuid().ToString("N"));
		private readonly Process server;

		public RegistryServer()
		{
			// Walks up from the build folder until a stubs/registry folder is found.
			string root = ServiceFolder.Bin;
			while (!Directory.Exists(Path.Combine(root, "stubs", "registry")))
			{
				root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
			}
			string stub = Stub = Path.Combine(root, "stubs", "registry");
			// Copies the sample apps and waits for cp to finish before the server is started on
			// them.
			Process.Start("cp", "-r \"" + Path.Combine(stub, "apps") + "\" \"" + Apps + "\"").WaitForExit();
			// Removes any state/counters folder left by an earlier run, so each fixture starts
			// without it.
			if (Directory.Exists(Path.Combine(stub, "state", "counters")))
			{
				Directory.Delete(Path.Combine(stub, "state", "counters"), true);
			}
			Port = ServiceFolder.FreePort();
			// The user and password match the credential that RegistryFolder saves. Uploads go to
			// a sibling of the apps copy.
			server = Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(stub, "start.sh") + "\" --user printer --password secret --port " + Port +
				" --apps \"" + Apps + "\" --uploads \"" + Apps + "-uploads\"") { UseShellExecute = false });
			// Polls up to 600 times, 100 ms apart (about 60 seconds). A successful TCP connect
			// means the server is listening.
			for (int i = 0; i < 600; i++)
			{
				try
				{
					new TcpClient("127.0.0.1", Port).Close();
					return;
				}
				catch (SocketException)
				{
					Thread.Sleep(100);
				}
			}
			throw new Exception("the registry stand-in did not start");
		}

		public string Url
		{
			// The same path as the fixed URL that RegistryFolder replaces in common.xml, with this
			// server's port.
			get { return "https://localhost:" + Port + "/formidable/registry/rpc.php"; }
		}

		public void Dispose()
		{
			// Ends the server when the fixture is disposed, after the class's tests have run.
			server.Kill();
		}
	}

	/// <summary>A test folder whose common.xml points at the registry stand-in, with its user stored.</summary>
	public abstract class RegistryFolder : ServiceFolder
	{
		protected readonly RegistryServer server;
		protected readonly XmlApplicationContext common;
		private protected readonly PatternManagerRegistryImpl registry;

		protected RegistryFolder(RegistryServer server)
		{
			this.server = server;
			// Runs after the ServiceFolder constructor has made the test folder the working
			// directory, so this edits that folder's copy of common.xml.
			File.WriteAllText("common.xml", File.ReadAllText("common.xml").Replace("https://localhost:8443/formidable/registry/rpc.php", server.Url));
			// Stored under the "PrintProcessor" target, which the registry client uses for its
			// user name and password.
			new CredentialManagement.Credential { Target = "PrintProcessor", Username = "printer", Password = "secret" }.Save();
			// The installer writes each app's app_<id>.xml here.
			Directory.CreateDirectory("appConfigs");
			common = new XmlApplicationContext("common.xml");
			registry = (PatternManagerRegistryImpl)common.GetObject("registry");
		}

		/// <summary>The installed application's config, as the service loads it.</summary>
		private protected ProcessingConfig InstalledApp(string id)
		{
			((FormInstaller)common.GetObject("formInstaller")).FetchApplication(id);
			// Loads common.xml together with the installed app file, whose object id is app_<id>.
			return (ProcessingConfig)new XmlApplicationContext("common.xml", Path.Combine("appConfigs", "app_" + id + ".xml")).GetObject("app_" + id);
		}

		/// <summary>A job as the job manager makes it from a print-job file dropped into the app's inbox.</summary>
		private protected ProcessingJob NewJob(ProcessingConfig config, string printJob)
		{
			// A GUID name, so several jobs in one test never share a data file.
			string data = Path.Combine(dir, "print-" + Guid.NewGuid().ToString("N") + ".xml");
			File.WriteAllText(data, printJob);
			ProcessingJob job = new ProcessingJob(1, config.Name, Log);
			// Copies the config's table, so properties set on the job leave the config unchanged.
			job.Properties = new System.Collections.Hashtable(config.Properties);
			job.JobDataFile = data;
			return job;
		}
	}

	/// <summary>The installer, allocation, connection test and licence fetch against the registry stand-in.</summary>
	public class RegistryTests : RegistryFolder, IClassFixture<RegistryServer>
	{
		public RegistryTests(RegistryServer server) : base(server)
		{
		}

		[Fact]
		public void InstallerInstallsKeepsAndRemovesApplications()
		{
			// Installs every app the server lists. The asserts check the demo-unique files, its
			// inbox and the app config built for it.
			FormInstaller installer = (FormInstaller)common.GetObject("formInstaller");
			installer.FetchApplications();
			string app = Path.Combine(dir, "apps", "demo-unique");
			Assert.True(File.Exists(Path.Combine(app, "config.xml")));
			Assert.StartsWith("%!PS-Adobe", File.ReadAllText(Path.Combine(app, "background.2.eps")));
			Assert.True(Directory.Exists(Path.Combine(app, "inbox")));
			ProcessingConfig config = (ProcessingConfig)new XmlApplicationContext("common.xml", Path.Combine("appConfigs", "app_demo-unique.xml")).GetObject("app_demo-unique");
			Assert.Equal("demo-unique", config.Name);
			Assert.Equal(2, config.Pages);
			Assert.Equal("1", config.Properties["version"]);
			// The provider is expected to watch the app's own inbox folder.
			Assert.Equal(Path.Combine(app, "inbox"), ((FsWatcherProcessingJobDataProvider)config.Providers[0]).WatchedFolder);

			DateTime installed = File.GetLastWriteTimeUtc(Path.Combine(app, "config.xml"));
			// Waits longer than a second so a rewrite would show as a new timestamp. Fetching the
			// same version again returns 1 and must leave config.xml untouched.
			Thread.Sleep(1100);
			Assert.Equal(1, installer.FetchApplication("demo-unique"));
			Assert.Equal(installed, File.GetLastWriteTimeUtc(Path.Combine(app, "config.xml")));

			// With demo-copied gone from the server, the next fetch must remove its app config and
			// keep demo-unique's.
			Directory.Delete(Path.Combine(server.Apps, "demo-copied"), true);
			try
			{
				installer.FetchApplications();
				Assert.False(File.Exists(Path.Combine(dir, "appConfigs", "app_demo-copied.xml")));
				Assert.True(File.Exists(Path.Combine(dir, "appConfigs", "app_demo-unique.xml")));
			}
			finally
			{
				// Restores demo-copied from the script's folder, because the fixture's apps copy
				// is shared by the class's tests.
				Process.Start("cp", "-r \"" + Path.Combine(server.Stub, "apps", "demo-copied") + "\" \"" + server.Apps + "\"").WaitForExit();
			}
		}

		[Fact]
		public void InstallerUsesItsAppConfigDirectory()
		{
			FormInstaller installer = (FormInstaller)common.GetObject("formInstaller");
			// The version must be read from the configured directory, not from the default
			// appConfigs folder.
			installer.AppConfigDirectory = Path.Combine(dir, "installed");
			installer.FetchApplication("demo-unique");
			Assert.Equal(1, installer.GetAppVersion("demo-unique"));
		}

		[Fact]
		public void InstallerClosesAFileItCannotWrite()
		{
			FormInstaller installer = (FormInstaller)common.GetObject("formInstaller");
			string file = Path.Combine(dir, "apps", "full", "big.bin");
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			// The file lies on a full disk.
			Process.Start("ln", "-s /dev/full \"" + file + "\"").WaitForExit();
			Hashtable appData = new Hashtable();
			// About 100 KB of data, so the write really reaches the full device and fails.
			appData["filedata"] = System.Text.Encoding.UTF8.GetBytes("<Files><File name='big.bin'>" + Convert.ToBase64String(new byte[100000]) + "</File></Files>");
			Assert.Throws<IOException>(() => installer.InstallBase64Form("full", appData, "default.xml"));
			// Opening with FileShare.None fails while another handle is still open, so this checks
			// the installer closed the file after the IOException.
			File.Open(file, FileMode.Open, FileAccess.Write, FileShare.None).Close();
		}

		[Fact]
		public void UpdatedAppThatFailsToLoadIsReported()
		{
			// The app configs the installer builds from default.xml name a step type that is not there.
			File.WriteAllText("default.xml", File.ReadAllText("default.xml").Replace("Lantaria.Pod.PreProcessor.ForwardingProcessor", "Lantaria.Pod.PreProcessor.MissingProcessor"));
			// A config manager over this folder's configs, started before the update is asked for.
			ProcessingConfigManager configs = new ProcessingConfigManager { CommonConfigFile = "common.xml", AppConfigDirectory = "appConfigs", Logger = Log };
			configs.StartUp();
			Assert.Throws<ApplicationException>(() => configs.UpdateProcessingConfig("demo-unique"));
		}

		private ProcessingJob PrintJob(string copies)
		{
			// A job for the installed demo-unique app with NumCopies set and XmlDataFile pointing
			// at its own data file.
			ProcessingJob job = NewJob(InstalledApp("demo-unique"), "<root><CustomerName>Anna</CustomerName></root>");
			job.SetProperty("NumCopies", copies);
			job.SetProperty("XmlDataFile", job.JobDataFile);
			return job;
		}

		[Fact]
		public void AllocationAnswersBecomeJobStatuses()
		{
			// The allocation step as common.xml wires it.
			IProcessor preProcessor = (IProcessor)common.GetObject("psGenPreProcessorImpl");
			ProcessingJob job = PrintJob("2");
			// Two copies leave the job NEW with two pattern ids, each four dot-separated numbers,
			// plus NumPages "2" and a non-empty Key.
			preProcessor.Process(job);
			Assert.Equal(ProcessingJob.JobStatus.NEW, job.Status);
			Assert.Equal(2, job.PatternIds.Length);
			Assert.Matches(@"^\d+\.\d+\.\d+\.\d+$", job.PatternIds[1]);
			Assert.Equal("2", job.GetStringProperty("NumPages"));
			Assert.False(string.IsNullOrEmpty(job.GetStringProperty("Key")));

			job = PrintJob("1");
			// Version 5 differs from the installed version 1, so the job becomes UPDATE_REQUIRED.
			job.SetProperty("version", "5");
			preProcessor.Process(job);
			Assert.Equal(ProcessingJob.JobStatus.UPDATE_REQUIRED, job.Status);

			// A booksize file in the server's copy of the app changes its answer, and the step
			// turns that answer into FAILURE. The file is removed afterwards.
			File.WriteAllText(Path.Combine(server.Apps, "demo-unique", "booksize"), "1");
			job = PrintJob("1");
			preProcessor.Process(job);
			Assert.Equal(ProcessingJob.JobStatus.FAILURE, job.Status);
			File.Delete(Path.Combine(server.Apps, "demo-unique", "booksize"));

			// With range "0" the job becomes RETRY_LATER without pattern ids. The value "1000" is
			// written back afterwards for the other tests.
			File.WriteAllText(Path.Combine(server.Apps, "demo-unique", "range"), "0");
			job = PrintJob("1");
			preProcessor.Process(job);
			Assert.Equal(ProcessingJob.JobStatus.RETRY_LATER, job.Status);
			Assert.Null(job.PatternIds);
			File.WriteAllText(Path.Combine(server.Apps, "demo-unique", "range"), "1000");
		}

		[Fact]
		public void ConnectionTestAndLicenceFetch()
		{
			string host = "https://localhost:" + server.Port + "/formidable/registry/";
			// The connection test passes even with a wrong password, while listing apps with that
			// password fails with HTTP 401.
			Assert.True(registry.TestConnection(host));
			new CredentialManagement.Credential { Target = "PrintProcessor", Username = "printer", Password = "wrong" }.Save();
			Assert.True(registry.TestConnection(host));
			Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)Assert.Throws<WebException>(() => registry.ListApps()).Response).StatusCode);
			// A port that FreePort has just released, so nothing listens on it and the test must
			// return false.
			int closed = FreePort();
			Assert.False(registry.TestConnection("https://localhost:" + closed + "/formidable/registry/"));

			// Restores the right password before the licence fetches, which both return null for
			// this app.
			new CredentialManagement.Credential { Target = "PrintProcessor", Username = "printer", Password = "secret" }.Save();
			Assert.Null(registry.FetchLicense("demo-unique", "21.1971.0.0", "localhost"));
			Assert.Null(registry.FetchNeoLicense("demo-unique", "21.1971.0.0", "localhost"));
		}
	}
}
