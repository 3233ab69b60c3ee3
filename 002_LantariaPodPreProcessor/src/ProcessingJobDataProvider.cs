/*
 * Declares both ends of job intake: a provider, given its configuration name and consumer, passes
 * each job's incoming data to the consumer as a binary reader together with the configuration and
 * original file names.
 */
using System.IO;
using log4net;

namespace Lantaria.Pod.PreProcessor
{
    /// <summary>
    /// Interface to objects cabable of creating processing jobs
    /// </summary>
    internal interface IProcessingJobDataProvider
    {
        void SetConfigName(string name);
        void SetProcessingJobDataConsumer(IProcessingJobDataConsumer aConsumer);
        void Startup();
        void Shutdown();
    }

    /// <summary>
    /// Interface to consumers of processing jobs
    /// </summary>
    internal interface IProcessingJobDataConsumer
    {
        void OnProcessingJobDataAvailable(BinaryReader br, string configName, string originalFileName);
    }
}
