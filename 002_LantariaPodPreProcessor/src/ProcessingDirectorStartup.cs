using System;

namespace Lantaria.Pod.PreProcessor
{
	partial class ProcessingDirector
	{
		/// <summary>
		/// Starts a director: with null, the application is initialised from its configuration
		/// first. The applications are loaded anew, then jobs, remote listener and the processing
		/// thread start.
		/// </summary>
		public static ProcessingDirector Startup(ProcessingDirector director)
		{
			if (director == null)
			{
				director = InitApplication();
			}
			director.ConfigManager.StartUp();
			director.MyStartup();
			return director;
		}
	}
}
