/*
 * Windows service wrapper around the processing director. On start it makes sure USERNAME is set
 * for the process, then creates the director and starts it; on stop it shuts the director down.
 * Failures in either step are logged as fatal under the "PreProcessorService" logger and rethrown,
 * so the service control manager sees them.
 */
using System;
using System.ComponentModel;

using System.ServiceProcess;

namespace Lantaria.Pod.PreProcessor
{
    /// <summary>
    /// The PreProcessor is implemented as an NT service (the service name is
    /// 'PreProcessorService'). When started it initialises and starts the
    /// processing director, and when stopped it shuts the processing director down.
    /// </summary>
    class PreProcessorService : ServiceBase
    {
        /// <summary>
        /// Assigned in OnStart only after InitApplication succeeds; OnStop calls Shutdown on it.
        /// </summary>
        ProcessingDirector director;
        public PreProcessorService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Executes when a Start command is send from the SCM.
        /// </summary>
        protected override void OnStart(string[] args)
        {

            try
            {
                // An assumption has been made that the account that we start this service under also has a %USERNAME% environment variable that is correct
                // The comment below is therefore thereby incorrect, but we are leaving it in as we don't want to change this environment variable if it indeed has been set to something that
                // log4net thinks it should be set to.
                // However, while this Service is running as local system log4net() cannot (for whatever reason) find the correct username
                // so %USERNAME% is set to an empty value.
                // To remedy this we set the %USERNAME% enviroment variable to the correct value. 
                if (Environment.GetEnvironmentVariable("USERNAME",
                    EnvironmentVariableTarget.Process) == null)
                {
                    // Get username (principal)
                    string username = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                    // The variable is set at process scope only, so the machine and user
                    // environments are left unchanged.
                    Environment.SetEnvironmentVariable("USERNAME", username,
                        EnvironmentVariableTarget.Process);
                }

                // InitApplication must complete first, because Startup receives the director it
                // creates.
                director = ProcessingDirector.InitApplication();
                ProcessingDirector.Startup(director);
                LogInfo("PreProcessorService::OnStart(), PreProcessorService has started successfully!");
            }
            catch (Exception e)
            {
                LogFatal("PreProcessorService::OnStart(), PreProcessorService is unable to start!", e);
                // Rethrowing makes the start fail, rather than leaving the service reported as
                // running without a started director.
                throw e;
            }
        }

        /// <summary>
        /// Executes when a Stop command is send from the SCM.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                director.Shutdown();
                LogInfo("PreProcessorService::OnStop(), PreProcessorService has been shut down!");
            }
            catch (Exception e)
            {
                LogFatal("PreProcessorService::OnStop(), Unhandled exception!", e);
                // Rethrowing reports the stop failure to the service control manager after it has
                // been logged.
                throw e;
            }
        }

        #region Private Methods

        /// <summary>
        /// The logger is looked up by name on every call, so these helpers need no field and work
        /// even when start failed before any setup.
        /// </summary>
        private void LogFatal(string strMsg, Exception e)
        {
            log4net.ILog log = log4net.LogManager.GetLogger("PreProcessorService");
            log.Fatal(strMsg, e);
        }

        private void LogInfo(string strMsg)
        {
            log4net.ILog log = log4net.LogManager.GetLogger("PreProcessorService");
            log.Info(strMsg);
        }

        #endregion

        #region Component Designer generated code
        
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Designer components are disposed only on an explicit Dispose; the base class is
			// called in both cases.
			if( disposing )
			{
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.AutoLog = false;
			this.ServiceName = "PreProcessorService";
		}

		#endregion	
    }
}
