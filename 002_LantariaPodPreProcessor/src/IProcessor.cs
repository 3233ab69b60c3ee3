/*
 * Contract implemented by each step that processes a job.
 */
namespace Lantaria.Pod.PreProcessor
{
    /// <summary>
    /// Interface to a single processing step applied to a job
    /// </summary>
    internal interface IProcessor
    {
        void Process(ProcessingJob job);
    }
}
