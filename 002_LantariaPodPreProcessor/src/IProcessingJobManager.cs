/*
 * Contract for the component that queues and drives processing jobs. It hands out the next waiting
 * job, or null when none is queued, reports how many jobs are waiting, persists a job, and takes a
 * job back once a processing step ends. Startup and Shutdown bracket the period in which it serves
 * jobs.
 */
using log4net;

namespace Lantaria.Pod.PreProcessor
{
    /// <summary>
    /// Interface to manager for processing jobs
    /// </summary>
    internal interface IProcessingJobManager
    {
        /// <summary>
        /// Get next job from the manager
        /// </summary>
        /// <returns>The next job or null if there are no jobs waiting</returns>
        ProcessingJob GetNextJob();

        /// <summary>
        /// Get number of waiting jobs
        /// </summary>
        /// <returns>Number of waiting jobs</returns>
        int JobCount
        {
            get;
        }

        /// <summary>
        /// Persist a job to storage
        /// </summary>
        /// <param name="job">Job to persist</param>
        void PersistJob(ProcessingJob job);

        /// <summary>
        /// Process a processing job up until the job is done or a persistance point is
        /// encountered. Handle exceptions, logging and so on.
        /// </summary>
        /// <param name="job">Job to process</param>
        void ProcessingFinished(ProcessingJob job);

        void Startup();
        void Shutdown();
    }
}
