/*
 * Passes files from a watched folder to a consumer one at a time on a dedicated worker thread.
 * Startup must run after the folder, filter, name, logger and consumer are set. It starts the
 * worker, queues the files already present, then starts a FileSystemWatcher whose Created events
 * add more paths to the same queue. The worker opens each path, hands the reader to the consumer
 * and deletes the file. Shutdown stops the watcher and interrupts the worker.
 */
using System;
using System.IO;
using System.Runtime.Remoting;
using log4net;
using Spring.Objects.Factory.Xml;
using Spring.Context;
using Spring.Context.Support;
using Spring.Objects.Factory;
using System.Collections;
using System.Threading;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// Watches a folder to fetch input files
	/// </summary>
	/// <remarks>
	/// Shared library dependencies:<br />
	/// - log4net.<br />
	/// - Spring.<br />
	/// 
	/// </remarks>
	internal class FsWatcherProcessingJobDataProvider : IProcessingJobDataProvider
	{
		private ILog logger;
		private FileSystemWatcher watcher;
		private IProcessingJobDataConsumer consumer;
		private string strWatchedFolder;
		private string strCfgName;
		private string strProviderName;
		
		
		/// <summary>
		/// Shared by Startup, the watcher's callback threads and the worker thread.
		/// </summary>
		private FileSystemEventQueue eventQueue;
		private Thread worker;

		private string strWatchFilter;

        public FsWatcherProcessingJobDataProvider()
		{
		}

        public void SetConfigName(string name)
        {
            strCfgName = name;
        }
		
		public string WatchedFolder 
		{
            get { return strWatchedFolder; } 
            set { strWatchedFolder = value; }
		}
		
		public string Name 
		{
            set { strProviderName = value; }
		}

        public ILog Logger 
		{
            get { return logger; }
            set { logger = value; }
		}
		
		public string WatchFilter {
            get { return strWatchFilter; }
            set { strWatchFilter = value; }
		}
		
		public void SetProcessingJobDataConsumer(IProcessingJobDataConsumer aConsumer)
		{
			consumer = aConsumer;			
		}
	
		public void Startup()
		{
			logger.Debug("FsWatcherProcessingJobDataProvider::Startup(), [" + strCfgName + "] starting...");

			if( !Directory.Exists(strWatchedFolder) ) 
			{
				throw new DirectoryNotFoundException("Folder " + strWatchedFolder + " can not be found!");
			}
			
			
			eventQueue = new FileSystemEventQueue(Logger);
			worker = new Thread(new ThreadStart(Run));
			
			worker.Name = strProviderName + "_buf";

			worker.Start();
			
			
			//Queue all the current files
			DirectoryInfo dirInfo = new DirectoryInfo(strWatchedFolder);
			FileInfo[] fileArr = dirInfo.GetFiles(WatchFilter);

			for(int i = 0; i<fileArr.Length; i++)
			{
				eventQueue.Enqueue(fileArr[i].FullName);
			}

			StartWatching();
			
			logger.Debug("FsWatcherProcessingJobDataProvider::Startup(), [" + strCfgName + "] started!");
		}


		private void Run()
		{
			string fileName = null;

			// The worker loop ends when Dequeue returns null.
			while ((fileName = eventQueue.Dequeue()) != null)
			{
				bool taken = false;
				try
				{
                    // Open stream and read
                    using (BinaryReader reader = new BinaryReader(File.Open(fileName, FileMode.Open)))
                    {
                        // The using block closes the file before File.Delete runs; the open handle
                        // would otherwise keep the file in use.
                        consumer.OnProcessingJobDataAvailable(reader, strCfgName, fileName);
                    }
					taken = true;

					// Remove file
					File.Delete(fileName);

				}
				catch (Exception e)
				{
					logger.Warn("FsWatcherProcessingJobDataProvider::Run, " + e.GetType() + ": " + e.Message);
					// A file the consumer has not taken goes back on the queue and is retried after
					// the queue's 100 ms pause, for example while it is still being written; a file
					// that always fails repeats with no limit. A taken file that could not be
					// deleted is not handed on again.
					if (!taken)
					{
						eventQueue.Enqueue(fileName);
						try
						{
							Thread.Sleep(100);
						}
						catch (ThreadInterruptedException)
						{
							return;
						}
					}
				}
			}
		}

		private void OnFileCreation(object source, FileSystemEventArgs fsea)
		{
			// Watcher callbacks run on pool threads; each one is named once, the first time it
			// handles an event.
			if (Thread.CurrentThread.Name == null)
			{
				Thread.CurrentThread.Name = strProviderName;
			}

			eventQueue.Enqueue(fsea.FullPath);
			
		}

		private void OnError(object source, ErrorEventArgs eeh)
		{
			logger.Error("FsWatcherProcessingJobDataProvider::OnWatcherError, Internal buffer overflow! " + eeh.ToString());
		}

		public void Shutdown()
		{

			if (watcher != null)
			{
				watcher.EnableRaisingEvents = false;
				watcher.Dispose();
				watcher = null;
			}

			if (worker != null)
			{
				// Interrupting the worker makes its retry sleep throw ThreadInterruptedException,
				// on which Run returns.
				worker.Interrupt();
			}
			
			logger.Debug("FsWatcherProcessingJobDataProvider::Shutdown(), shutting down...");
		}

		private void StartWatching()
		{
			// Any previous watcher is disabled and disposed first, so a repeated call does not
			// leave two watchers raising events.
			if (watcher != null)
			{
				watcher.EnableRaisingEvents = false;
				watcher.Dispose();
			}

			watcher = new FileSystemWatcher(strWatchedFolder);
			watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite |
				NotifyFilters.LastAccess;
			watcher.Filter = WatchFilter;
			// A 1 MiB buffer for change notifications. An overflow only reaches OnError, which
			// logs it, so files whose events were lost are not queued.
			watcher.InternalBufferSize = 1048576;
			watcher.Created += new FileSystemEventHandler(OnFileCreation);
			watcher.Error += new ErrorEventHandler(OnError);

			watcher.EnableRaisingEvents = true;
		}
	}
}
