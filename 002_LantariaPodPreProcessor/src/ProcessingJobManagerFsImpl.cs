/*
 * Keeps processing jobs as files under a home folder and feeds them to the processing thread
 * through an in-memory queue. Providers deliver raw input to OnProcessingJobDataAvailable, which
 * takes an id from the "jid" counter file, writes a .pjd data file and a .pji info file into
 * "inprocess", and queues the job. GetNextJob blocks in JobQueue.Dequeue until a job is new or due
 * for retry. ProcessingFinished then moves both files to "success" or "failed", or queues the job
 * again. Startup reloads each .pji left in "inprocess", so unfinished jobs resume after a restart,
 * and PatternManagerResponse parses a line-based key:value response.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Threading;
using log4net;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// Logger must be set before HomeDirectory, because that setter logs. ConfigManager must be set
	/// before Startup, which reads every configuration. TempFileService is used whenever a job ends
	/// in success or failure.
	/// </summary>
	class ProcessingJobManagerFsImpl : IProcessingJobManager, IProcessingJobDataConsumer
	{
		/// <summary>
		/// Absolute path of the home folder, kept ending in a directory separator so "inprocess",
		/// "failed", "success" and "jid" can be appended directly.
		/// </summary>
		private string strHomeDir;
		private string strInprocessDir;
		private string strFailedDir;
		private string strSuccessDir;		
		private ILog logger;
		System.Collections.ArrayList providerList;
		private ProcessingConfigManager configMgr;
		private JobQueue theJobQueue;
		private TempFileService tmpFileSrvc;
        /// <summary>
        /// Makes NewJobId's read-then-write of the counter file atomic, so concurrent callers
        /// cannot get the same id.
        /// </summary>
        private object newJobLock = new object();
		/// <summary>
		/// Delay in seconds before a RETRY_LATER job becomes processable again; the default of 300
		/// is five minutes.
		/// </summary>
		private int retrySeconds = 300;


		public ProcessingJobManagerFsImpl()
		{
			providerList = new ArrayList();
			// Startup replaces this queue; until then it only receives the logger from the Logger
			// setter.
			theJobQueue = new JobQueue();
		}

		#region IProcessingJobManager

		public ProcessingConfigManager ConfigManager
		{
			set {configMgr = value;}
		}

		public TempFileService TempFileService
		{
			set {tmpFileSrvc = value;}
		}

		public ILog Logger
		{
			set {logger = value;theJobQueue.Logger=value;}
		}

		public int RetryInterval
		{
			set {retrySeconds = value;}
		}


		public String HomeDirectory
		{
			set 
			{
				// Example: "/var/pod" becomes "/var/pod/" and is then resolved to an absolute
				// path. Only the home folder is created here; the three subfolders are created in
				// Initialize.
				strHomeDir = value.EndsWith(Path.DirectorySeparatorChar.ToString()) ? value : value + Path.DirectorySeparatorChar;
				strHomeDir = new DirectoryInfo(strHomeDir).FullName;
				if(!Directory.Exists(strHomeDir)) Directory.CreateDirectory(strHomeDir);
				strInprocessDir = strHomeDir+"inprocess";
				strFailedDir = strHomeDir+"failed";
				strSuccessDir = strHomeDir + "success";
				logger.Debug("ProcessingJobManagerFsImpl::HomeDirectory_Set(), Directory path: " + strHomeDir);
				
			}
		}

		/// <summary>
		/// Order matters here. The folders and the counter file must exist before pending jobs are
		/// read, and recovered jobs are queued before providers start, so they come ahead of any
		/// new input.
		/// </summary>
		public void Startup()
		{
			Initialize();
			// A restart reads every job anew from its info file, so none is left queued twice.
			theJobQueue = new JobQueue();
			theJobQueue.Logger = logger;
			ProcessingJob[] pendingJobs = GetPendingJobs();
			for (int i=0;i<pendingJobs.Length;i++)
			{
				theJobQueue.Enqueue(pendingJobs[i]);
			}

			StartProviders();
		}

		/// <summary>
		/// Only providers are stopped; queued jobs stay in memory and their files stay in
		/// "inprocess". Clearing the list lets the next Startup register the providers again
		/// without duplicates.
		/// </summary>
		public void Shutdown()
		{
			for(int i=0;i<providerList.Count;i++)			
			{
				IProcessingJobDataProvider provider = (IProcessingJobDataProvider)providerList[i];
				provider.Shutdown();
			}
			providerList.Clear();
		}

		/// <summary>
		/// Blocks until a job is processable. Returns null when the waiting thread is interrupted
		/// or wakes to an empty queue, which the director's Run loop logs and then checks fRun.
		/// </summary>
		public ProcessingJob GetNextJob()
		{
			return theJobQueue.Dequeue();
		}

		public int JobCount
		{
			get { return theJobQueue.Count; }
		}

		/// <summary>
		/// Rewrites the job's .pji in "inprocess" with its current serialized state. The director
		/// calls this after each processor step, so a restart resumes from the latest state.
		/// </summary>
		public void PersistJob(ProcessingJob job)
		{
			WriteJobInfoFile(job.JobId, job.ConfigName, job.Serialize());
		}

		/// <summary>
		/// Runs the configured post-processors whatever the outcome, then acts on the final status.
		/// SUCCESS and FAILURE move both files and delete temp files, RETRY_LATER queues the job
		/// again after a delay, and UPDATE_REQUIRED updates the configuration and queues the job
		/// for an immediate retry.
		/// </summary>
		public void ProcessingFinished(ProcessingJob job)
		{
			ProcessingConfig config = configMgr.GetProcessingConfig(job.ConfigName);
			// Without a configuration nothing is moved or queued; changing the status is the only
			// effect.
			if (config == null)
			{
				logger.Error("JobManager::ProcessingFinished, configuration for app " + job.ConfigName + " not found!");
				job.Status = ProcessingJob.JobStatus.FAILURE;
				return;
			}

			IList postProcessList = config.PostProcessors;
			if (postProcessList != null)
			{
				try
				{
					for (int i = 0; i < postProcessList.Count; i++)
					{
						IProcessor postProcessor = (IProcessor)postProcessList[i];
						postProcessor.Process(job);
					}
				}
				catch (Exception e)
				{
					// A throwing post-processor turns any status into FAILURE, so the job is moved
					// to "failed" below; the post-processors after it in the list do not run.
					logger.Error("ProcessingJobManagerFsImpl::ProcessingFinished, caught exception performing postprocessing job! Failing.", e);
					job.Status = ProcessingJob.JobStatus.FAILURE;
				}
			}

			if (job.Status == ProcessingJob.JobStatus.SUCCESS)
			{				
				MoveToSuccess(job);
				this.tmpFileSrvc.DeleteTempFiles(job.JobId, job.ConfigName);

				// StartTime was stored by JobQueue.Dequeue when the job was taken, so the time
				// spent waiting in the queue is not counted.
				TimeSpan ts = DateTime.Now - (DateTime)job.GetObjectProperty("StartTime");
			
				logger.Info("JobManager::ProcessingFinished, Job: " + job.JobId + ", application ID: " + job.ConfigName + " moved to success folder!"+ ". Processing time (s): " + (int)ts.TotalSeconds+"."+ts.Milliseconds);
			}
			else if (job.Status == ProcessingJob.JobStatus.FAILURE)
			{
				MoveToFailed(job);
				this.tmpFileSrvc.DeleteTempFiles(job.JobId, job.ConfigName);
				logger.Warn("JobManager::ProcessingFinished, Job: " + job.JobId + ", application ID: " + job.ConfigName + " moved to failed folder!");
			}				
			else if (job.Status == ProcessingJob.JobStatus.RETRY_LATER)
			{
				// Example with MaxRetries 3: the job is queued again while RetryCount is 0, 1 and
				// 2 (it is raised to 1, 2 and 3). The next RETRY_LATER sees 3 >= 3 and fails it,
				// so the job gets three retries.
				if (job.MaxRetries != ProcessingJob.RETRIES_UNLIMITED && job.RetryCount >= job.MaxRetries)
				{
					job.Status = ProcessingJob.JobStatus.FAILURE;
					MoveToFailed(job);
					this.tmpFileSrvc.DeleteTempFiles(job.JobId, job.ConfigName);
					logger.Warn("JobManager::ProcessingFinished, Job " + job.JobId + "/" + job.ConfigName + " has reached its maximum amount of allowed retries! (" + job.MaxRetries +
						") . Moved to failed folder!");
					return;
				}
				// Both files stay in "inprocess" while the job waits, so a restart reloads it too.
				DateTime retryTime = DateTime.Now.AddSeconds(retrySeconds);
				job.RetryTicksTimestamp = retryTime.Ticks;	
				job.RetryCount++;
				logger.Info("JobManager::ProcessingFinished, Will retry Job: " + job.JobId + " application ID: " + job.ConfigName + " at " + retryTime+ "! Retry number: "+
					job.RetryCount+". Max retries: "+(job.MaxRetries == ProcessingJob.RETRIES_UNLIMITED ? "unlimited" : job.MaxRetries.ToString()));
				theJobQueue.Enqueue(job);
			}
			else if (job.Status == ProcessingJob.JobStatus.UPDATE_REQUIRED)
			{
				// RetryCount is left unchanged, so update rounds do not count toward MaxRetries. A
				// retry timestamp of "now" lets isProcessable accept the job on the next scan.
				int newVersion = configMgr.UpdateProcessingConfig(job.ConfigName);
				configMgr.FormInstaller.updateFormConfig(job.ConfigName, job);
				job.SetProperty("version", newVersion.ToString());
				job.Status = ProcessingJob.JobStatus.RETRY_LATER;
				job.RetryTicksTimestamp = DateTime.Now.Ticks;	
				logger.Info("JobManager::ProcessingFinished, Will retry Job: " + job.JobId + " application ID: " + job.ConfigName + " immediately");
				theJobQueue.Enqueue(job);
			}
		}

		// -------------------------------------------------
		// IProcessingJobDataConsumer interface
		public void OnProcessingJobDataAvailable(BinaryReader br, string configName, string originalFileName)
		{
			// A failure to get an id or write the data file throws back to the provider before
			// anything is queued. The job is persisted before it is queued, so it is reloaded
			// after a restart unless writing the info file failed, which is only logged.
			int jobId = NewJobId();
			ProcessingConfig config = configMgr.GetProcessingConfig(configName);
			// Add the defaults from the configuration.
			ProcessingJob job = new ProcessingJob(jobId, configName, logger);
			// A copy of the configuration defaults, so property changes on one job do not alter
			// the shared configuration table.
			job.Properties = new Hashtable(config.Properties);
			job.JobDataFile = CreateJobDataFile(jobId, configName, br);
			job.InputFilePath = originalFileName;
			PersistJob(job);
			theJobQueue.Enqueue(job);
		}
		#endregion
		
		/// <summary>
		/// Rebuilds a job from each .pji file in "inprocess". Jobs whose configuration or data file
		/// is missing are skipped and left in place; an info file that throws while loading is
		/// moved to "failed" instead.
		/// </summary>
		private ProcessingJob[] GetPendingJobs()
		{
			ArrayList pendingJobs = new ArrayList();
			DirectoryInfo theInprocessDir = new DirectoryInfo(strInprocessDir);
			FileInfo[] jobInfoFiles = theInprocessDir.GetFiles("*.pji");
			for (int i=0;i<jobInfoFiles.Length;i++)
			{
				String strJobInfoFilePath = jobInfoFiles[i].FullName;
				try
				{
					String strSerializedJob = ReadJobInfoFile(strJobInfoFilePath);
					ProcessingJob job = new ProcessingJob(strSerializedJob, logger);
					ProcessingConfig config = configMgr.GetProcessingConfig(job.ConfigName);
					if (config == null)
					{
						logger.Warn("ProcessingJobManagerFsImpl::GetPendingJobs(), unable to load job with jobid: " + job.JobId + ", since the form '" + job.ConfigName + "' could not be found.");
						continue;
					}

					job.OverrideProperies(config.Properties);
					logger.Debug("ProcessingJobManagerFsImpl::GetPendingJobs(), Found a pending job, jobId: " + job.JobId + ", cfgName: " + job.ConfigName);
					String strJobDataFile = job.JobDataFile;
					if( File.Exists(strJobDataFile) )
						logger.Debug("ProcessingJobManagerFsImpl::GetPendingJobs(), and jobDataFile: " + strJobDataFile);
					else
					{
						logger.Error("ProcessingJobManagerFsImpl::GetPendingJobs(), but Non-Existent jobDataFile: " + strJobDataFile + "!");
						continue;
					}
				
					pendingJobs.Add(job);
				}
				catch (Exception e)
				{
					logger.Error("ProcessingJobManagerFsImpl::GetPendingJobs(), Caught exception while loading job from file '" + strJobInfoFilePath + "'. Will move to failed folder.", e);
					try
					{
						File.Move(strJobInfoFilePath, strFailedDir + Path.DirectorySeparatorChar + jobInfoFiles[i].Name);					
					}
					catch (Exception ex)
					{
						logger.Error("ProcessingJobManagerFsImpl::GetPendingJobs(), Can not move job to failed folder: " + strJobInfoFilePath, ex);
					}
				}
			}
			return (ProcessingJob[])pendingJobs.ToArray(typeof(ProcessingJob));
		}

		// Starts up the providers
		private void StartProviders()
		{
			// Consumer and configuration name are set before Startup, so input delivered as soon
			// as a provider starts goes to the right configuration.
			ProcessingConfig[] configs = configMgr.GetProcessingConfigs();
			for (int i=0;i<configs.Length;i++)
			{
				IList providers = configs[i].Providers;
				for (int j=0;j<providers.Count;j++)
				{
					IProcessingJobDataProvider provider = (IProcessingJobDataProvider)providers[j];
					// Tracked so Shutdown can stop each provider that was started.
					providerList.Add(provider);
					provider.SetProcessingJobDataConsumer(this);
					provider.SetConfigName(configs[i].Name);
					provider.Startup();
				}
			}
		}

		/// <summary>
		/// Each file is moved in its own try, so a failure to move one is logged and the other is
		/// still moved. File.Move throws if the target name already exists.
		/// </summary>
		private void MoveToSuccess(ProcessingJob job)
		{
			// Move info file
			String strJobInfoFile = GetJobInfoFileName(job.JobId, job.ConfigName);
			try
			{
				File.Move(strJobInfoFile, GetJobInfoFileName(job.JobId, job.ConfigName, strSuccessDir));					
			}
			catch (Exception e)
			{
				logger.Error("ProcessingJobManagerFsImpl::MoveToSuccess, Can not move job to success folder: " + strJobInfoFile, e);
			}

			// Move data file
			String strJobDataFile = GetJobDataFileName(job.JobId, job.ConfigName);
			try
			{
				File.Move(strJobDataFile, GetJobDataFileName(job.JobId, job.ConfigName, strSuccessDir));					
			}
			catch (Exception e)
			{
				logger.Error("ProcessingJobManagerFsImpl::MoveToSuccess, Can not move job to success folder: " + strJobDataFile, e);
			}
		}

		/// <summary>
		/// Same two independent moves as MoveToSuccess, with "failed" as the target.
		/// </summary>
		private void MoveToFailed(ProcessingJob job)
		{
			// Move info file
			String strJobInfoFile = GetJobInfoFileName(job.JobId, job.ConfigName);
			try
			{
				File.Move(strJobInfoFile, GetJobInfoFileName(job.JobId, job.ConfigName, strFailedDir));					
			}
			catch (Exception e)
			{
				logger.Error("ProcessingJobManagerFsImpl::MoveToSuccess, Can not move job to failed folder: " + strJobInfoFile, e);
			}

			// Move data file
			String strJobDataFile = GetJobDataFileName(job.JobId, job.ConfigName);
			try
			{
				File.Move(strJobDataFile, GetJobDataFileName(job.JobId, job.ConfigName, strFailedDir));					
			}
			catch (Exception e)
			{
				logger.Error("ProcessingJobManagerFsImpl::MoveToSuccess, Can not move job to failed folder: " + strJobDataFile, e);
			}
		}

		/// <summary>
		/// FileMode.CreateNew throws if the file already exists, so a reused job id is logged and
		/// rethrown instead of overwriting an earlier job's data; the provider keeps the input.
		/// </summary>
		private String CreateJobDataFile(Int32 jobId, String configName, BinaryReader br)
		{
			String strJobDataFileName = GetJobDataFileName(jobId, configName);
			try
			{
				byte[] buffer = new byte[1024];
				using (BinaryWriter bw = new BinaryWriter(new FileStream(strJobDataFileName, FileMode.CreateNew)))
				{
					int count;
					// Copies the provider's stream in 1024-byte chunks until Read returns 0 at the
					// end of the input.
					while ((count = br.Read(buffer, 0, buffer.Length)) != 0)
					{
						bw.Write(buffer, 0, count);
					}
				}
			}
			catch (Exception e)
			{
				logger.Fatal("ProcessingJobManagerFsImpl::CreateJobDataFile(), Can not create job data file: " + strJobDataFileName, e);
				throw;
			}
			
			return strJobDataFileName;
		}

		/// <summary>
		/// Errors are logged as Fatal but not thrown, so a failed write does not interrupt job
		/// processing.
		/// </summary>
		private void WriteJobInfoFile(Int32 jobId, String configName, String serializedJob)
		{
			String strJobInfoFileName = GetJobInfoFileName(jobId, configName);
			try
			{
				// false truncates and rewrites the file instead of appending.
				using (StreamWriter sw = new StreamWriter(strJobInfoFileName, false))
				{
					sw.WriteLine(serializedJob);
				}
			}
			catch (Exception e)
			{
				logger.Fatal("ProcessingJobManagerFsImpl::WriteJobInfoFile(), Can not write job info file: " + strJobInfoFileName, e);
			}
		}

		private String ReadJobInfoFile(Int32 jobId, String configName)
		{
			String strJobInfoFile = GetJobInfoFileName(jobId, configName);
			return ReadJobInfoFile(strJobInfoFile);
		}

		/// <summary>
		/// Reads only the first line, which holds the string written by WriteJobInfoFile's single
		/// WriteLine. Returns null when the file cannot be read or is empty.
		/// </summary>
		private String ReadJobInfoFile(String strJobInfoFile)
		{
			String serializedJob = null;
			try
			{				
				using (StreamReader sr = new StreamReader(strJobInfoFile))
				{
					serializedJob = sr.ReadLine();
				}
			}
			catch (Exception e)
			{
				logger.Fatal("ProcessingJobManagerFsImpl::ReadJobInfoFile(), Can not read job info file: " + strJobInfoFile, e);
			}
			
			return serializedJob;
		}

		/// <summary>
		/// Reads the counter, returns it and writes back the value plus one, under a lock so
		/// concurrent providers get distinct ids. It throws if the file cannot be read or holds no
		/// number, so no job is given the id -1.
		/// </summary>
		private int NewJobId()
		{
			// Example: if the file holds "41", this call returns 41 and rewrites the file as "42".
			String strJobIdFile = strHomeDir + "jid";
			int jobId = -1;
            lock (newJobLock)
            {
                try
                {
                    using (StreamReader sr = new StreamReader(strJobIdFile))
                    {
                        String str = sr.ReadLine();
                        if (str != null)
                            jobId = int.Parse(str);
                    }
                }
                catch (Exception e)
                {
                    logger.Fatal("ProcessingJobManagerFsImpl::NewJobId(), Can not read jid-file: " + strJobIdFile, e);
                }

                if (jobId != -1)
                {
                    try
                    {
                        using (StreamWriter sw = new StreamWriter(strJobIdFile, false))
                        {
                            sw.Write((jobId + 1));
                        }
                    }
                    catch (Exception e)
                    {
                        logger.Fatal("ProcessingJobManagerFsImpl::NewJobId(), Can not write jid-file: " + strJobIdFile, e);
                    }

                }
                else
                {
                    throw new IOException("ProcessingJobManagerFsImpl::NewJobId(), no job id in jid-file: " + strJobIdFile);
                }
            }
			return jobId;
		}

		/// <summary>
		/// CreateDirectory leaves existing folders unchanged, so this runs on each Startup without
		/// affecting earlier jobs.
		/// </summary>
		private void Initialize()
		{
			Directory.CreateDirectory(strInprocessDir);
			Directory.CreateDirectory(strFailedDir);
			Directory.CreateDirectory(strSuccessDir);
			CreateJidFile();
		}

		private void CreateJidFile()
		{
			String strJobIdFile = strHomeDir + "jid";

			// The counter starts at 1 only when no file exists; an existing counter is never
			// reset.
			if (!File.Exists(strJobIdFile))
			{
				using (StreamWriter sw = new StreamWriter(strJobIdFile))
				{
					sw.Write("1");
				}
			}
		}

		private String GetJobDataFileName(Int32 jobId, String configName)
		{
			return GetJobDataFileName(jobId, configName, strInprocessDir);
		}
				
		private String GetJobInfoFileName(Int32 jobId, String configName)
		{
			return GetJobInfoFileName(jobId, configName, strInprocessDir);
		}

		private String GetJobDataFileName(Int32 jobId, String configName, String strDirectory)
		{
			// Example: job 42 of configuration "invoice" becomes "<dir>/42_invoice.pjd", and the
			// info file differs only by ".pji". The move helpers reuse the same name in the target
			// folder.
			return strDirectory + Path.DirectorySeparatorChar + jobId + "_" + configName + ".pjd";
		}
				
		private String GetJobInfoFileName(Int32 jobId, String configName, String strDirectory)
		{
			return strDirectory + Path.DirectorySeparatorChar + jobId + "_" + configName + ".pji";
		}

	}
	
	
	/// <summary>
	/// Keeps jobs in arrival order in a list rather than a strict FIFO, because Dequeue takes the
	/// first processable job, which need not be the oldest. The list object itself is both the lock
	/// and the monitor that Dequeue waits on.
	/// </summary>
	class JobQueue
	{
		private ArrayList theQueue;
		private ILog logger;

		public JobQueue()
		{
			theQueue = new ArrayList();
		}

		public Int32 Count
		{
			get{return theQueue.Count;}
		}

		public ILog Logger
		{
			set {logger = value;}
		}

		public void Enqueue(ProcessingJob aJob)
		{
			lock(theQueue)
			{
				theQueue.Add(aJob); // Add the job at the end of the queue
				logger.Debug("JobQueue::Enqueue(), new job added, jobId: " + aJob.JobId + ", Queue size is now: " + theQueue.Count);
				// Wakes a Dequeue waiting either without a limit or for a retry time, so it
				// rescans and finds the new job at once.
				System.Threading.Monitor.PulseAll(theQueue);
			}			
		}

		/// <summary>
		/// Holds the lock for the whole scan. Monitor.Wait releases the lock while waiting, so
		/// Enqueue can add a job and pulse.
		/// </summary>
		public ProcessingJob Dequeue()
		{
			lock(theQueue)
			{
				try
				{
					do
					{
						if (theQueue.Count > 0)
						{
							logger.Debug("JobQueue::Dequeue(), Jobs in the queue - Checking them out!");
							// Check if we have an applicable job (ie they are either new, or their retry time has come)
							for (int i=0;i<theQueue.Count;i++)
							{
								ProcessingJob job = (ProcessingJob)theQueue[i];
								// Scanning from the front means the earliest queued processable
								// job is returned.
								if (isProcessable(job))
								{
									theQueue.RemoveAt(i);
									// Reset the job status to NEW
									job.Status = ProcessingJob.JobStatus.NEW;
									// The director turns a job still NEW after all processors into
									// SUCCESS. The StartTime set here is what ProcessingFinished
									// measures from.
									job.SetProperty("StartTime", DateTime.Now);
									return job;
								}
							}
							// We didn't find any new jobs, have to wait a little while for retried jobs to become available again
							ProcessingJob timeToWaitJob = (ProcessingJob)theQueue[0]; // No need to pick another job than the one first in the queue
							// The wait is timed on the first entry only, so a later entry with an
							// earlier retry time is found when this wait ends or an Enqueue
							// pulses. Example: a retry time 300 s ahead gives a wait of 300000 ms.
							int millisToWait = TicksToMillis(timeToWaitJob.RetryTicksTimestamp - DateTime.Now.Ticks);
							logger.Debug("JobQueue::Dequeue(), No processable job at the moment. Will wait " + millisToWait + " millis!");
							if (millisToWait >= 0)
								Monitor.Wait(theQueue, millisToWait);
						}
						else
						{
							logger.Info("JobQueue::Dequeue(), No job at the moment.");
							// Waits until an Enqueue pulses. An interrupt from the director's
							// Shutdown raises ThreadInterruptedException, caught below.
							Monitor.Wait(theQueue);
							logger.Debug("JobQueue::Dequeue(), Interrupted from wait!");
						}

					}
					while (theQueue.Count> 0);
				}
				catch(ThreadInterruptedException e) {
					logger.Info("JobQueue::Dequeue, ThreadInterruptedException: "+e.Message);
				}
				logger.Info("JobQueue::Dequeue, returning null!");
				return null;
			}
		}
        
		private bool isProcessable(ProcessingJob aJob)
		{
			// If the job is fetched from the queue and will be handled within 0.1 second, it is considered ready to get started!
			long timeToStart = DateTime.Now.Ticks + 100000;
			// NEW jobs are always ready; jobs with a status other than the three checked here are
			// never taken. The margin added above is 100000 ticks, which is 10 ms at 10,000 ticks
			// per millisecond.
			if (aJob.Status == ProcessingJob.JobStatus.NEW)
			{
				return true;
			}
			else if (aJob.Status == ProcessingJob.JobStatus.RETRY_LATER || aJob.Status == ProcessingJob.JobStatus.UPDATE_REQUIRED)
			{				
				if (aJob.RetryTicksTimestamp < timeToStart)
				{
					return true;
				}
			}
			return false;
		}

		int TicksToMillis(long ticks)
		{
			// 10,000 ticks per millisecond: 3,000,000,000 ticks give 300000 ms, and a time already
			// past gives a negative result.
			return (int)(ticks/TimeSpan.TicksPerMillisecond);
		}
	}
	/// <summary>
	/// Built either by parsing a response text or directly from text or a byte stream plus a file
	/// name. Only the single-string constructor parses, and only the parameterless one sets
	/// Signature and Timestamp to "".
	/// </summary>
	class PatternManagerResponse
	{
		private ArrayList patternId;
		private int numPages;
		private string key;
		private int statusCode;
		private string data = null;
		private System.IO.MemoryStream byteData = null;
		private string filename = null;
		private string signature;
		private string timestamp;
		private string verification;

		public PatternManagerResponse(string resultData)
		{
			patternId = new System.Collections.ArrayList(); 
			
			ParseResponse(resultData);
		}

		public PatternManagerResponse(string resultData, string filename)
		{
			patternId = new System.Collections.ArrayList(); 
			
			this.Data = resultData;
			this.Filename = filename;
		}

		public PatternManagerResponse(System.IO.MemoryStream resultData, string filename)
		{
			patternId = new System.Collections.ArrayList(); 
			
			this.byteData = resultData;
			this.Filename = filename;
		}

		public PatternManagerResponse()
		{
			patternId = new System.Collections.ArrayList(); 
			numPages = 0;
			key = "";
			statusCode = 0;
			this.signature = "";
			this.timestamp = "";
		}

		public int StatusCode
		{ 
			get
			{
				return statusCode;
			}
			set
			{
				statusCode = value;
			}
		}

		public ArrayList PatternId
		{
			get
			{
				return patternId;
			}

			set
			{
				this.patternId = value;
			}
		}

		public int NumPages
		{
			get
			{
				return numPages;
			}
			set
			{
				this.numPages = value;
			}
		}

		public string Key
		{
			get
			{
				return key;
			}
			set
			{
				this.key = value;
			}
		}

		public string Data
		{
			get
			{
				return data;
			}
			set
			{
				this.data = value;
			}
		}

		public System.IO.MemoryStream ByteData
		{
			get
			{
				return byteData;
			}
			set
			{
				this.byteData = value;
			}
		}

		public string Filename
		{
			get
			{
				return filename;
			}
			set
			{
				this.filename = value;
			}
		}

		public string Signature
		{
			get
			{
				return this.signature;
			}
		}

		public string Timestamp
		{
			get
			{
				return this.timestamp;
			}
		}

		public string Verification
		{
			get
			{
				return this.verification;
			}
		}

		/// <summary>
		/// Each line is split at its first ':' only, so a value may contain colons:
		/// "timestamp:12:30" sets timestamp to "12:30". Lines without a colon are ignored, and
		/// unknown keys are written to the trace.
		/// </summary>
		public void ParseResponse(string responseData)
		{
			String[] keyValuePairs = responseData.Split('\n');
			foreach (String keyValuePair in keyValuePairs)
			{
				String[] keyValue = keyValuePair.Split(new char[] {':'}, 2);
				if (keyValue.Length == 2)
				{
					String key = keyValue[0];
					String value = keyValue[1];
					if (key == "pattern")
					{
						// "pattern:a|b" adds "a" and "b"; further pattern lines add to the list
						// rather than replace it.
						String[] arrPatternId = value.Split('|');
						foreach (String strPatternId in arrPatternId)
						{
							this.patternId.Add(strPatternId);
						}
					}
					else if (key == "size")
					{
						// Throws FormatException if the value is not an integer, which stops the
						// parse and leaves the remaining lines unread.
						this.NumPages = Int32.Parse(value);
					}
					else if (key == "key")
					{
						this.Key = value;
					}
					else if (key == "signature")
					{
						this.signature = value;
					}
					else if (key == "timestamp")
					{
						this.timestamp = value;
					}
					else if (key == "verification")
					{
						this.verification = value;
					}
					else
					{
						Trace.WriteLine("unknown key value pair:'"+key+"':'"+value+"'");
					}
				}
			}
		}
	}
}
