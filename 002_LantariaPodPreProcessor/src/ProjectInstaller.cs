/*
 * Registers the pre-processor as a Windows service that runs under LocalSystem with automatic
 * start, and restarts it right after installation.
 */
using System.Configuration.Install;
using System.ComponentModel;
using System.ServiceProcess;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// RunInstaller(true) makes installation tools such as installutil pick up this installer.
	/// </summary>
	[RunInstaller(true)]
	public class ProjectInstaller : System.Configuration.Install.Installer
	{
		private System.ComponentModel.Container components = null;
		private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
		private System.ServiceProcess.ServiceInstaller PreProcessorService;

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
			this.PreProcessorService = new System.ServiceProcess.ServiceInstaller();
			// 
			// serviceProcessInstaller1
			//
			this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
			this.serviceProcessInstaller1.Password = null;
			this.serviceProcessInstaller1.Username = null;
			// 
			// PreProcessorService
			// 
			this.PreProcessorService.Description = "Manages and pre-processes printing of documents with Anoto functionality";
			this.PreProcessorService.DisplayName = "PrintProcessor";
			this.PreProcessorService.ServiceName = "Velrimex PrintProcessor";
			this.PreProcessorService.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
			this.PreProcessorService.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.PreProcessorService_AfterInstall);
			this.PreProcessorService.AfterUninstall += new System.Configuration.Install.InstallEventHandler(this.PreProcessorService_AfterUninstall);
			this.PreProcessorService.BeforeInstall += new System.Configuration.Install.InstallEventHandler(this.PreProcessorService_BeforeInstall);
			// 
			// ProjectInstaller
			// 
			Installers.Add(serviceProcessInstaller1);
			Installers.Add(PreProcessorService);
		}

		public ProjectInstaller()
		{
			// This call is required by the Designer.
			InitializeComponent();
		}

		/// <summary>
		/// Runs once installation finishes. A service that can stop is stopped first, then it is
		/// started. Each WaitForStatus has no timeout, so a service that never reaches the state
		/// blocks the installer.
		/// </summary>
		private void PreProcessorService_AfterInstall(object sender, InstallEventArgs e)
		{
			using (System.ServiceProcess.ServiceController serviceController = new ServiceController(PreProcessorService.ServiceName))
			{
				if (serviceController.CanStop)
				{
					serviceController.Stop();
					serviceController.WaitForStatus(ServiceControllerStatus.Stopped);
				}
				serviceController.Start();
				serviceController.WaitForStatus(ServiceControllerStatus.Running);
			}
		}

		private void PreProcessorService_BeforeInstall(object sender, System.Configuration.Install.InstallEventArgs e)
		{
	
		}

		private void PreProcessorService_AfterUninstall(object sender, InstallEventArgs e)
		{
	
		}
	}
}
