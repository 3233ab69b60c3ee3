using System;
using System.Collections;
using System.IO;
using System.Threading;
using log4net;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// Holds job file paths waiting to be processed. Every access locks the list itself, which is
	/// also the monitor that Enqueue pulses and Dequeue waits on.
	/// </summary>
	internal class FileSystemEventQueue
	{
		private ILog logger;
		private ArrayList theQueue;

		public FileSystemEventQueue(ILog logger)
		{
			this.theQueue = new ArrayList();
			this.logger = logger;
		}
		
		/// <summary>
		/// Inserts a file in the queue, and pulses all threads.
		/// </summary>
		/// <param name="filePath">The file to be queued</param>
		public void Enqueue(string filePath)
		{
			lock (theQueue) 
			{			
				// Duplicate paths are ignored, so one file raising several file system events is
				// queued only once.
				if (theQueue.Contains(filePath))
				{
					logger.Debug("FileSystemEventQueue::Enqueue(), File: " + filePath + " is already in the Queue!");
					return;
				}
				theQueue.Add(filePath);
				logger.Info("-------------------------- New job added --------------------------");
				logger.Debug("FileSystemEventQueue::Enqueue(), new file enqueued: " + filePath + ", Queue size is now: " + theQueue.Count);			
				// Wakes every waiting Dequeue, including a caller blocked on an empty queue with
				// no timeout.
				Monitor.PulseAll(theQueue);
			}
		}
		
		/// <summary>
		/// Remove the next file from the queue and returns it
		/// </summary>
		/// <returns></returns>
		public string Dequeue()
		{
			lock (theQueue)
			{
				try
				{
					// Returns the first processable job in queue order, which may not be the head.
					// Files still being written are skipped and retried every 100 ms without
					// losing their place.
					do
					{
						if (theQueue.Count > 0)
						{
							logger.Debug("FileSystemEventQueue::Dequeue(), Jobs in the queue - Checking them out!");
							for (int i = 0; i < theQueue.Count; i++)
							{
								string job = (string)theQueue[i];
								if (isProcessable(job))
								{
									theQueue.RemoveAt(i);
									return job;
								}
							}
							int waitMillis = 100;
							logger.Debug("FileSystemEventQueue::Dequeue(), No processable job at the moment. Will wait "+waitMillis+" millis!");
							// The timed wait releases the lock, so Enqueue can add files while
							// this caller polls.
							Monitor.Wait(theQueue,waitMillis);
						}
						else
						{
							logger.Debug("FileSystemEventQueue::Dequeue(), No job at the moment.");
							// Waits with no timeout, so only a pulse or a thread interrupt ends
							// this wait.
							Monitor.Wait(theQueue);
							logger.Debug("FileSystemEventQueue::Dequeue(), Interrupted from wait!");
						}
					} while (theQueue.Count > 0);
				}
				catch (ThreadInterruptedException e) 
				{
					logger.Debug("FileSystemEventQueue::Dequeue(), ThreadInterruptedException: " + e.Message);
				}
			}
			// Null is returned only when the thread is interrupted. The loop condition is still
			// true right after a pulse from Enqueue, so that case does not reach here.
			logger.Debug("FileSystemEventQueue::Dequeue(), returning null!");
			return null;
		}

		/// <summary>
		/// Check if a jobfile is writable, as a test of wether it is previousley written to disk
		/// or if it is still being buffered out.
		/// </summary>
		/// <param name="filePath">The file to check</param>
		/// <returns>True if file is processable</returns>
		private bool isProcessable(string  filePath)
		{			
			if(!File.Exists(filePath))
			{
				logger.Warn("FileSystemEventQueue::isProcessable, File does not exist: " + filePath);
				return false;				
			}
			FileStream f = null;
			try 
			{
				// Opening for write with no sharing fails while another process still holds the
				// file open. That failure is taken as "not fully written yet".
				f = File.Open(filePath, FileMode.Open, FileAccess.Write, FileShare.None);
			}
			catch (Exception e)
			{		
				logger.Warn("FileSystemEventQueue::isProcessable, " + e.GetType() + ": " + e.Message);
				return(false);
			}
			finally
			{
				// Closes the file at once so the lock is released before the job is processed.
				if (f!=null)
					f.Close();
			}
			return(true);
		}
		
		private long MillisToTicks(int millis)
		{
			return(millis*10000);
		}

	}
}
