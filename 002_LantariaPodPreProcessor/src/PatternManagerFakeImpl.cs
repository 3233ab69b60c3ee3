/*
 * Stands in for the pattern manager with canned responses and makes no outside calls. Logger must
 * be set before AllocatePattern, which uses it.
 */
using log4net;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// This class is for testing only, to enable less dependencies for the tests
	/// (connectivity, virtual labor, etc).
	/// </summary>
	internal class PatternManagerFakeImpl : IPatternManager
	{
		private ILog logger;
		
		public ILog Logger
		{
			set { logger = value; }
		}

		public PatternManagerResponse AllocatePattern(string appName, string[] labels, string host, int copies, int pages, int appVersion)
		{
			logger.Debug("PatternManagerFakeImpl::AllocatePattern - Constructing fake patternmanager response!");
			PatternManagerResponse pmr = new PatternManagerResponse();
			pmr.NumPages = pages;

			for (int i = 0; i < copies; i++) 
			{
				// One ID per copy, whose last part is that copy's first page index: copies 3 and
				// pages 2 give suffixes 0, 2 and 4.
				pmr.PatternId.Add("21.1971.9." + (i * pmr.NumPages));
			}

			pmr.StatusCode = 200;			
			return pmr;
		}

		public PatternManagerResponse FetchLicense(string appName, string pattern, string host)
		{
			// Returns an empty response, not null.
			return new PatternManagerResponse();
		}

		public PatternManagerResponse FetchNeoLicense(string appName, string pattern, string host)
		{
			return new PatternManagerResponse();
		}
	}
}
