using System;

using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Security.Cryptography;
using System.ServiceProcess;

using System.Threading;
using System.Windows.Forms;

using log4net;
using log4net.Config;

using NCodeLibWrapper;

using Spring.Context;
using Spring.Context.Support;
using Spring.Core.IO;



namespace Lantaria.Pod.PreProcessor
{
	partial class ProcessingDirector
	{
		private ILog logger;
		private Thread processorThread;
		private bool fRun;
		IProcessingJobManager jobManager;
		ProcessingConfigManager cfgManager;
		RemoteListener remoteListener;
		public RemoteListener RemoteListener
		{
			set {remoteListener = value;}
		}

		public IProcessingJobManager JobManager
		{
			set {jobManager = value;}
		}

		public ProcessingConfigManager ConfigManager
		{
			get {return cfgManager;}
			set {cfgManager = value;}
		}

		public ILog Logger
		{
			get {return logger;}
			set {logger = value;}
		}

		
		public static ProcessingDirector InitApplication()
		{
			// Names the thread "main" only when it has no name yet.
			if(System.Threading.Thread.CurrentThread.Name == null) {
				System.Threading.Thread.CurrentThread.Name = "main";
			}

			// The working directory is set to the executable's folder so that relative config
			// paths resolve under a service, whose working directory differs.
			Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
			XmlConfigurator.Configure();
			IApplicationContext ctx = ContextRegistry.GetContext();
			return (ProcessingDirector) ctx.GetObject("director");
		}


		static void Main(string[] args) 
		{
			// Any first argument containing "standalone", in any case, runs the program outside
			// the service controller.
			if (args != null && args.Length > 0 && args[0].ToLower().IndexOf("standalone") != -1)
			{
				Startup(null);
				// Main stays: once it returns Mono starts no new thread, and a reload starts the
				// processing thread anew.
				Thread.Sleep(Timeout.Infinite);
			}
			else
			{
				// Run as service
				ServiceBase[] ServicesToRun = new ServiceBase[] { new PreProcessorService() };
				ServiceBase.Run(ServicesToRun);
			}
		}

		/// <summary>
		/// The job manager starts first, so pending jobs are queued before the processing thread
		/// begins.
		/// </summary>
		private void MyStartup()
		{			
			fRun = true;
			jobManager.Startup();
			if (remoteListener != null)
			{
				if (!remoteListener.IsStarted)
					remoteListener.StartUp();
			}
			processorThread = new Thread(new ThreadStart(this.Run));
			processorThread.Name = "proc";
			processorThread.Start();			
			logger.Debug("ProcessingDirector::Startup(), Processing thread started!");			
        }

		public void Shutdown()
		{
			// Clearing the flag before the interrupt makes Run exit after GetNextJob returns null.
			fRun = false;
			if (processorThread != null)
			{				
				// Don't seem to have to interrupt this thread here since it is just waiting for a new job from the manager.
				// As long as that thread is interrupted, it will exit.
				processorThread.Interrupt();
				processorThread.Join();
			}
			logger.Debug("ProcessingDirector::Shutdown(), Processing thread shut down!");
			
			// The job manager is shut down only after the processing thread has joined.
			jobManager.Shutdown();
			logger.Debug("ProcessingDirector::Shutdown(), Job Manager shut down!");
		}

		private void Run()
		{
			while (fRun)
			{
				ProcessingJob job = jobManager.GetNextJob();
				if (job != null)
				{					
					logger.Info("ProcessingDirector::Run(), Got a new job with id " + job.JobId + " (" + jobManager.JobCount + " jobs in queue).");
					RunJobProcesses(job);
				}				
				else
				{
					logger.Debug("ProcessingDirector::Run(), Got a null job. We are probably shutting down. fRun: " + fRun);
				}
			}			
		}

		private void RunJobProcesses(Object aJob)
		{
			ProcessingJob job = (ProcessingJob)aJob;

			try
			{
				ProcessingConfig config = cfgManager.GetProcessingConfig(job.ConfigName);
				IList processList = config.Processors;
				for (int i=0;i<processList.Count;i++)
				{
					IProcessor theProcess = (IProcessor)processList[i];
					theProcess.Process(job);
					
					// Persisting after each step lets a restart resume the job with its latest
					// state.
					jobManager.PersistJob(job);
					// Check if the thread is still to run
					if (!fRun)
					{
						return;
					}
					if (job.Status == ProcessingJob.JobStatus.FAILURE || job.Status == ProcessingJob.JobStatus.RETRY_LATER || job.Status == ProcessingJob.JobStatus.UPDATE_REQUIRED)
					{						
						break; // exit from the loop and signal the work is done
					}
				}
				// Only a job still NEW after all its steps counts as a success.
				if (job.Status == ProcessingJob.JobStatus.NEW)
				{
					job.Status = ProcessingJob.JobStatus.SUCCESS;
				}				
				jobManager.ProcessingFinished(job);
			}
			catch (Exception e)
			{
				// A shutdown interrupting a step leaves the job in "inprocess", to be resumed at the
				// next start, as the check after each step does.
				if (!fRun)
				{
					return;
				}
				logger.Error("ProcessingDirector::Run, Exception while processing job: " + job.JobId + " in configuration " + job.ConfigName, e);
				job.Status = ProcessingJob.JobStatus.FAILURE;
				job.StatusMessage = e.ToString();
				jobManager.ProcessingFinished(job);
			}
		}

		static void err(String str)
		{
			Trace.WriteLine(DateTime.Now + " ERROR " + str);
		}

		void msgbox(String str)
		{
			MessageBox.Show(str, "Message", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
		}
	}
}
