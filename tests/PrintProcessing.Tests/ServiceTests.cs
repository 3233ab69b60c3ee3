/*
 * Test base classes and end-to-end tests of the service as its shipped configuration builds it.
 * ServiceFolder gives each test a temporary working directory with copies of common.xml and
 * default.xml, so relative paths such as appConfigs and jobs resolve there. Its helpers build the
 * service's Spring objects on a free port, write app configs, drop input files and wait for result
 * files. Every service it builds is recorded so Dispose can release its listener before the old
 * directory is restored.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using Lantaria.Pod.PreProcessor;
using log4net;
using Spring.Context.Support;
using Spring.Objects.Factory;
using Xunit;

namespace PrintProcessing.Tests
{
	/// <summary>
	/// A folder of its own for each test, holding the shipped common.xml and default.xml, which is
	/// the working directory as under the service; credentials are kept in it too.
	/// </summary>
	public abstract class ServiceFolder : IDisposable
	{
		protected readonly string dir;
		private readonly string oldDir = Directory.GetCurrentDirectory();
		protected static readonly ILog Log = LogManager.GetLogger("test");
		/// <summary>The test build's folder, which holds the service's shipped configuration.</summary>
		public static readonly string Bin = Path.GetDirectoryName(typeof(ServiceFolder).Assembly.Location);

		protected ServiceFolder()
		{
			// A GUID-named folder per test, holding copies of the shipped configs.
			dir = Path.Combine(Path.GetTempPath(), "pp-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			string bin = Bin;
			File.Copy(Path.Combine(bin, "common.xml"), Path.Combine(dir, "common.xml"));
			File.Copy(Path.Combine(bin, "default.xml"), Path.Combine(dir, "default.xml"));
			// Points the credential store into the test folder, so saved credentials stay with the
			// test.
			Environment.SetEnvironmentVariable("CREDENTIAL_STORE_DIR", Path.Combine(dir, "credentials"));
			// The working directory is process-wide. The configs' relative paths depend on it
			// being set before any context is built.
			Directory.SetCurrentDirectory(dir);
		}

		/// <summary>
		/// Every context built by ServiceContext, so Dispose can shut down its listener.
		/// </summary>
		private readonly ArrayList services = new ArrayList();

		/// <summary>Each service's remoting channel is let go, so the next test's listener can register its own.</summary>
		public void Dispose()
		{
			// A RemotingException from one listener is swallowed, so the other listeners are still
			// released and the directory restored.
			foreach (XmlApplicationContext service in services)
			{
				try
				{
					((RemoteListener)service.GetObject("remoteListener")).Shutdown();
				}
				catch (System.Runtime.Remoting.RemotingException)
				{
				}
			}
			Directory.SetCurrentDirectory(oldDir);
		}

		/// <summary>A step as an app config wraps it: a ForwardingProcessor with its id and mapping.</summary>
		private protected static ForwardingProcessor Forward(string id, string mapping, IProcessor processor)
		{
			return new ForwardingProcessor { Logger = Log, Id = id, PropertyMapping = mapping, Processor = processor };
		}

		public static int FreePort()
		{
			// Port 0 lets the system choose a free loopback port. Stopping the listener hands that
			// port to the caller.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

		/// <summary>The spring objects of the shipped PreProcessor.exe.config, on a free port.</summary>
		protected XmlApplicationContext ServiceContext()
		{
			XmlDocument config = new XmlDocument();
			config.Load(Path.Combine(ServiceFolder.Bin, "PreProcessor.exe.config"));
			// local-name() matches the objects element whatever its namespace.
			XmlElement objects = (XmlElement)config.SelectSingleNode("//spring/*[local-name()='objects']");
			int port = FreePort();
			string file = Path.Combine(dir, "objects-" + port + ".xml");
			// The shipped port 4711 is replaced by the free port, so each service listens on its
			// own port.
			File.WriteAllText(file, objects.OuterXml.Replace("value=\"4711\"", "value=\"" + port + "\""));
			XmlApplicationContext service = new XmlApplicationContext(file);
			services.Add(service);
			return service;
		}

		protected void WriteApp(string name, string destinationFile, string processor)
		{
			// An app config with one provider watching <name>-inbox for *.xml and one step that
			// maps JobDataFile to FileToSave around the given processor XML.
			Directory.CreateDirectory(Path.Combine(dir, name + "-inbox"));
			Directory.CreateDirectory(Path.Combine(dir, "appConfigs"));
			File.WriteAllText(Path.Combine(dir, "appConfigs", "app_" + name + ".xml"),
				"<objects xmlns='http://www.springframework.net'>" +
				"<object id='app_" + name + "' type='Lantaria.Pod.PreProcessor.ProcessingConfig, PreProcessor' parent='loggable'>" +
				"<property name='Name' value='" + name + "'/>" +
				"<property name='Properties'><dictionary><entry key='DestinationFile' value='" + destinationFile + "'/></dictionary></property>" +
				"<property name='Providers'><list><object type='Lantaria.Pod.PreProcessor.FsWatcherProcessingJobDataProvider, PreProcessor' parent='loggable'>" +
				"<property name='Name' value='" + name + "'/><property name='WatchedFolder' value='" + name + "-inbox'/><property name='WatchFilter' value='*.xml'/></object></list></property>" +
				"<property name='Processors'><list><object type='Lantaria.Pod.PreProcessor.ForwardingProcessor, PreProcessor' parent='loggable'>" +
				"<property name='Id' value='step'/><property name='PropertyMapping' value='JobDataFile:FileToSave'/>" +
				"<property name='Processor'>" + processor + "</property></object></list></property>" +
				"</object></objects>");
		}

		/// <summary>Puts a file into a watched folder whole, as a copy from elsewhere would arrive.</summary>
		protected void Drop(string inbox, string name, string content)
		{
			string file = Path.Combine(dir, name);
			// Written in the test folder first and then moved into the inbox, so the watcher never
			// sees a half-written file.
			File.WriteAllText(file, content);
			File.Move(file, Path.Combine(dir, inbox, name));
		}

		protected static void WaitFor(string file)
		{
			// Polls up to 300 times, 100 ms apart (about 30 seconds), then fails with the missing
			// path.
			for (int i = 0; i < 300 && !File.Exists(file); i++)
			{
				Thread.Sleep(100);
			}
			Assert.True(File.Exists(file), file + " never appeared");
		}

	}

	/// <summary>
	/// The service as its shipped configuration joins it: the object graph, the job lifecycle
	/// through the director, and the per-job settings of a forwarding step.
	/// </summary>
	public class ServiceTests : ServiceFolder
	{
		[Fact]
		public void ShippedConfigsBuildTheObjectGraph()
		{
			XmlApplicationContext service = ServiceContext();
			ProcessingDirector director = (ProcessingDirector)service.GetObject("director");
			// The director must use the very configManager object the context holds, with
			// common.xml as its common file.
			Assert.Same(service.GetObject("configManager"), director.ConfigManager);
			Assert.Equal("common.xml", director.ConfigManager.CommonConfigFile);
			Assert.IsAssignableFrom<ILog>(director.Logger);

			XmlApplicationContext common = new XmlApplicationContext("common.xml", "default.xml");
			PatternManagerRegistryImpl registry = (PatternManagerRegistryImpl)common.GetObject("registry");
			Assert.Equal(PatternManagerRegistryImpl.ProxyModeType.NONE, registry.ProxyMode);
			Assert.StartsWith("https://localhost:", registry.Url);
			// The installer shares the registry object, and repeated lookups return one installer
			// instance.
			Assert.Same(registry, ((FormInstaller)common.GetObject("formInstaller")).Registry);
			Assert.Same(common.GetObject("formInstaller"), common.GetObject("formInstaller"));

			ProcessingConfig app = (ProcessingConfig)common.GetObject("default");
			Assert.Equal("false", app.Properties["generateoverlay"]);
			Assert.IsType<FsWatcherProcessingJobDataProvider>(app.Providers[0]);
			Assert.Equal("*.xml", ((FsWatcherProcessingJobDataProvider)app.Providers[0]).WatchFilter);
			// The default app chains six steps, from psGenPreProcessor first to formPrinter last.
			Assert.Equal(6, app.Processors.Count);
			Assert.Equal("psGenPreProcessor", ((ForwardingProcessor)app.Processors[0]).Id);
			Assert.Equal("formPrinter", ((ForwardingProcessor)app.Processors[5]).Id);

			Assert.Throws<NoSuchObjectDefinitionException>(() => common.GetObject("nothing"));
			// "loggable" serves as the parent of other definitions, and fetching it alone is
			// expected to throw.
			Assert.ThrowsAny<Exception>(() => common.GetObject("loggable"));
		}

		[Fact]
		public void JobsRunToSuccessFailureAndRetry()
		{
			// Three apps: copy saves to the test folder, retry saves into a missing folder, and
			// move moves into a missing folder.
			WriteApp("copy", Path.Combine(dir, "copied.xml"), "<ref object='fileSaver'/>");
			WriteApp("retry", Path.Combine(dir, "missing", "copied.xml"), "<ref object='fileSaver'/>");
			WriteApp("move", "moved.xml", "<object type='Lantaria.Pod.PreProcessor.FileMoveAgent, PreProcessor' parent='loggable'>" +
				"<property name='DestinationDir' value='" + Path.Combine(dir, "missing") + "/'/></object>");
			XmlApplicationContext service = ServiceContext();
			((ProcessingJobManagerFsImpl)service.GetObject("jobManager")).RetryInterval = 0;
			ProcessingDirector director = ProcessingDirector.Startup((ProcessingDirector)service.GetObject("director"));
			try
			{
				// The first job takes id 1, ends in success, and its input is removed from the
				// inbox.
				Drop("copy-inbox", "a.xml", "<root>a</root>");
				WaitFor(Path.Combine(dir, "jobs", "success", "1_copy.pji"));
				Assert.Equal("<root>a</root>", File.ReadAllText(Path.Combine(dir, "copied.xml")));
				Assert.False(File.Exists(Path.Combine(dir, "copy-inbox", "a.xml")));

				Drop("move-inbox", "b.xml", "<root>b</root>");
				// The move job is expected to go straight to failed with id 2.
				WaitFor(Path.Combine(dir, "jobs", "failed", "2_move.pji"));

				Drop("retry-inbox", "c.xml", "<root>c</root>");
				string failed = Path.Combine(dir, "jobs", "failed", "3_retry.pji");
				WaitFor(failed);
				Thread.Sleep(200);
				// The .pji holds the job on its first line. Here it must show all 3 retries used.
				ProcessingJob job = new ProcessingJob(File.ReadAllLines(failed)[0], Log);
				Assert.Equal(3, job.MaxRetries);
				Assert.Equal(job.MaxRetries, job.RetryCount);
			}
			finally
			{
				director.Shutdown();
			}
		}

		[Fact]
		public void PendingJobRunsAtTheNextStart()
		{
			WriteApp("copy", Path.Combine(dir, "copied.xml"), "<ref object='fileSaver'/>");
			string inprocess = Path.Combine(dir, "jobs", "inprocess");
			Directory.CreateDirectory(inprocess);
			// The job counter starts at 7 to match the pending job.
			File.WriteAllText(Path.Combine(dir, "jobs", "jid"), "7");
			string data = Path.Combine(inprocess, "7_copy.pjd");
			File.WriteAllText(data, "<root>left over</root>");
			ProcessingJob pending = new ProcessingJob(7, "copy", Log);
			pending.JobDataFile = data;
			// Job 7 is left in inprocess with its data file, as after a stop.
			File.WriteAllText(Path.Combine(inprocess, "7_copy.pji"), pending.Serialize());
			// A pending job for an app that has no config.
			File.WriteAllText(Path.Combine(inprocess, "8_gone.pji"), new ProcessingJob(8, "gone", Log).Serialize());

			ProcessingDirector director = ProcessingDirector.Startup((ProcessingDirector)ServiceContext().GetObject("director"));
			try
			{
				WaitFor(Path.Combine(dir, "jobs", "success", "7_copy.pji"));
				Assert.Equal("<root>left over</root>", File.ReadAllText(Path.Combine(dir, "copied.xml")));
				// Job 7 runs at startup, while the job of the unknown app stays where it was.
				Assert.True(File.Exists(Path.Combine(inprocess, "8_gone.pji")));
			}
			finally
			{
				director.Shutdown();
			}
		}

		[Fact]
		public void ForwardingStepFollowsTheJobFileSettings()
		{
			string data = Path.Combine(dir, "job.xml");
			// Settings that disable pdfSaver and map psSaver's DestinationFile from the job's
			// Target property.
			File.WriteAllText(data, "<root><settings xmlns='http://www.velrimex.se/printprocessor'><processors>" +
				"<object ref='pdfSaver'><property name='Enabled' value='false'/></object>" +
				"<object ref='psSaver'><propertymapping name='DestinationFile' value='Target'/></object>" +
				"</processors></settings><CustomerName>Anna</CustomerName></root>");
			ProcessingJob job = new ProcessingJob(1, "app", Log);
			job.JobDataFile = data;
			job.SetProperty("DestinationFile", Path.Combine(dir, "static.xml"));
			job.SetProperty("Target", Path.Combine(dir, "target.xml"));
			FileSaveAgent saver = new FileSaveAgent();
			saver.Logger = Log;

			// The disabled step saves nothing to static.xml, but its own mapping still sets
			// FileToSave.
			Forward("pdfSaver", "JobDataFile:FileToSave", saver).Process(job);
			Assert.False(File.Exists(Path.Combine(dir, "static.xml")));
			Assert.Equal(data, job.GetStringProperty("FileToSave"));

			// The file's mapping makes this step save to target.xml instead of static.xml, and the
			// job stays NEW.
			Forward("psSaver", "JobDataFile:FileToSave", saver).Process(job);
			Assert.True(File.Exists(Path.Combine(dir, "target.xml")));
			Assert.Equal(ProcessingJob.JobStatus.NEW, job.Status);
		}

		[Fact]
		public void DataFileThatCannotBeMadeKeepsTheInput()
		{
			WriteApp("copy", Path.Combine(dir, "copied.xml"), "<ref object='fileSaver'/>");
			string inprocess = Path.Combine(dir, "jobs", "inprocess");
			Directory.CreateDirectory(inprocess);
			File.WriteAllText(Path.Combine(dir, "jobs", "jid"), "7");
			// A data file that a crash left without its info file already holds the next id.
			File.WriteAllText(Path.Combine(inprocess, "7_copy.pjd"), "<root>left over</root>");
			ProcessingDirector director = ProcessingDirector.Startup((ProcessingDirector)ServiceContext().GetObject("director"));
			try
			{
				Drop("copy-inbox", "a.xml", "<root>a</root>");
				// The dropped file becomes job 8, so the leftover 7_copy.pjd is not overwritten.
				WaitFor(Path.Combine(dir, "jobs", "success", "8_copy.pji"));
				Assert.Equal("<root>a</root>", File.ReadAllText(Path.Combine(dir, "copied.xml")));
			}
			finally
			{
				director.Shutdown();
			}
		}

		[Fact]
		public void UnreadableJobCounterKeepsTheInput()
		{
			WriteApp("copy", Path.Combine(dir, "copied.xml"), "<ref object='fileSaver'/>");
			Directory.CreateDirectory(Path.Combine(dir, "jobs"));
			string jid = Path.Combine(dir, "jobs", "jid");
			// A counter that cannot be parsed as a number.
			File.WriteAllText(jid, "garbage");
			ProcessingDirector director = ProcessingDirector.Startup((ProcessingDirector)ServiceContext().GetObject("director"));
			try
			{
				Drop("copy-inbox", "a.xml", "<root>a</root>");
				Thread.Sleep(1000);
				// After a second the input is still in the inbox, since no job id could be given.
				Assert.True(File.Exists(Path.Combine(dir, "copy-inbox", "a.xml")));
				// Once the counter is readable, the same input is taken as job 5.
				File.WriteAllText(jid, "5");
				WaitFor(Path.Combine(dir, "jobs", "success", "5_copy.pji"));
			}
			finally
			{
				director.Shutdown();
			}
		}

		[Fact]
		public void ShutdownLeavesARunningJobToResume()
		{
			// The app's only step blocks until the service stops.
			WriteApp("wait", Path.Combine(dir, "copied.xml"), "<object type='PrintProcessing.Tests.WaitingStep, PrintProcessing.Tests'/>");
			ProcessingDirector director = ProcessingDirector.Startup((ProcessingDirector)ServiceContext().GetObject("director"));
			try
			{
				Drop("wait-inbox", "a.xml", "<root>a</root>");
				// Waits up to 30 seconds for the job to enter the step before shutting down.
				Assert.True(WaitingStep.Entered.WaitOne(30000));
			}
			finally
			{
				director.Shutdown();
			}
			// A job cut off by shutdown stays in inprocess to resume and is not marked failed.
			Assert.True(File.Exists(Path.Combine(dir, "jobs", "inprocess", "1_wait.pji")));
			Assert.False(File.Exists(Path.Combine(dir, "jobs", "failed", "1_wait.pji")));
		}

		/// <summary>A provider watching a folder of the test for *.xml files, handing them to the consumer.</summary>
		private FsWatcherProcessingJobDataProvider Watch(string inbox, IProcessingJobDataConsumer consumer)
		{
			Directory.CreateDirectory(Path.Combine(dir, inbox));
			FsWatcherProcessingJobDataProvider provider = new FsWatcherProcessingJobDataProvider { Logger = Log, Name = inbox, WatchedFolder = Path.Combine(dir, inbox), WatchFilter = "*.xml" };
			// The config name and consumer are set before Startup, which begins the watching.
			provider.SetConfigName("app");
			provider.SetProcessingJobDataConsumer(consumer);
			provider.Startup();
			return provider;
		}

		[Fact]
		public void FileThatAlwaysFailsIsRetriedWithAPause()
		{
			// A consumer that fails every time it is called.
			CountingConsumer consumer = new CountingConsumer { OnData = file => { throw new IOException("corrupt"); } };
			FsWatcherProcessingJobDataProvider provider = Watch("inbox", consumer);
			try
			{
				Drop("inbox", "a.xml", "<root>a</root>");
				for (int i = 0; i < 300 && consumer.Calls == 0; i++)
				{
					Thread.Sleep(100);
				}
				// After the first call, one more second for any repeated calls.
				Thread.Sleep(1000);
			}
			finally
			{
				provider.Shutdown();
			}
			// At least one call, with an upper bound that checks the retries are paced and not
			// continuous.
			Assert.InRange(consumer.Calls, 1, 21);
		}

		[Fact]
		public void TakenFileThatCannotBeDeletedIsNotTakenAgain()
		{
			string held = Path.Combine(dir, "inbox", "a.xml");
			// Another program holds the file from when its data is taken until it lets it go below.
			CountingConsumer consumer = new CountingConsumer { OnData = file => Process.Start("chattr", "+i \"" + file + "\"").WaitForExit() };
			FsWatcherProcessingJobDataProvider provider = Watch("inbox", consumer);
			try
			{
				Drop("inbox", "a.xml", "<root>a</root>");
				for (int i = 0; i < 300 && consumer.Calls == 0; i++)
				{
					Thread.Sleep(100);
				}
				Thread.Sleep(500);
				// The file is released, and the provider must still not take it a second time.
				Process.Start("chattr", "-i \"" + held + "\"").WaitForExit();
				Thread.Sleep(1000);
			}
			finally
			{
				provider.Shutdown();
				Process.Start("chattr", "-i \"" + held + "\"").WaitForExit();
			}
			// Exactly one call.
			Assert.Equal(1, consumer.Calls);
		}
	}

	/// <summary>A step that waits until the director's shutdown interrupts it.</summary>
	internal class WaitingStep : IProcessor
	{
		/// <summary>
		/// Static, so the test can see from outside that the service reached this step.
		/// </summary>
		public static readonly ManualResetEvent Entered = new ManualResetEvent(false);

		public void Process(ProcessingJob job)
		{
			Entered.Set();
			// Blocks until the thread is interrupted.
			Thread.Sleep(Timeout.Infinite);
		}
	}

	/// <summary>A consumer that counts the files handed to it and runs OnData on each.</summary>
	internal class CountingConsumer : IProcessingJobDataConsumer
	{
		public int Calls;
		public Action<string> OnData;

		public void OnProcessingJobDataAvailable(BinaryReader br, string configName, string originalFileName)
		{
			Calls++;
			// Runs the test's action on the name of the file that was taken.
			OnData(originalFileName);
		}
	}
}
