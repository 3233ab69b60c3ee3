using log4net;

namespace Lantaria.Pod.PreProcessor
{
    /// <summary>
    /// Interface for pattern management services
    /// </summary>
    internal interface IPatternManager
    {
        /// <summary>
        /// Get a new set of patterns for use with the given application
        /// </summary>
        /// <param name="appName">Name of application to obtain patterns for</param>
        /// <param name="host">Host to obtain patterns for</param>
        /// <param name="copies">Number of copies to obtain patterns for</param>
        /// <param name="pages">Number of pages to obtain patterns for</param>
        /// <returns>Reference to a pattern management response</returns>
        PatternManagerResponse AllocatePattern(string appName, string[] labels, string host, int copies, int pages, int appVersion);

        /// <summary>
        /// Fetch a license for an application given a pattern
        /// </summary>
        /// <param name="appName">Application to fetch license for</param>
        /// <param name="pattern">Pattern to use when fetching license</param>
        /// <param name="host">Host to fetch license for</param>
        /// <returns>Reference to a pattern management response</returns>
        PatternManagerResponse FetchLicense(string appName, string pattern, string host);

        /// <summary>
        /// Fetch NeoLicense for given pattern
        /// </summary>
        /// <param name="appName">Application to fetch license for</param>
        /// <param name="pattern">Pattern to use when fetching license</param>
        /// <param name="host">Host to fetch license for</param>
        /// <returns>Reference to a pattern management response</returns>
        PatternManagerResponse FetchNeoLicense(string appName, string pattern, string host);
    }
}
