/*
 * Found by installation tools through RunInstaller(true), it registers the watchdog to run as
 * LocalSystem with delayed automatic start, using one name for the service name, the display name
 * and the description.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using SecureResources;

namespace PELDEBEX.Deploy.WatchDog
{
	[RunInstaller( true )]
	public class ProjectInstaller : Installer
	{
		private IContainer components;
		private ServiceProcessInstaller serviceProcessInstaller;
		private ServiceInstaller serviceInstaller;
		
		public ProjectInstaller()
		{
			InitializeComponent();
		}
		
		 
		protected override void Dispose( bool disposing ) {
			if ( disposing && components != null ) {
				components.Dispose();
			}
			base.Dispose( disposing );
		}
		
		private void InitializeComponent()
		{
			serviceProcessInstaller = new ServiceProcessInstaller();
			serviceInstaller = new ServiceInstaller();
			serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
			serviceProcessInstaller.Password = null;
			serviceProcessInstaller.Username = null;
			serviceInstaller.DelayedAutoStart = true;
			serviceInstaller.Description = NativeLoader.DecryptStringById(84);
			serviceInstaller.DisplayName = NativeLoader.DecryptStringById(84);
			serviceInstaller.ServiceName = NativeLoader.DecryptStringById(84);
			serviceInstaller.StartType = ServiceStartMode.Automatic;
			Installers.AddRange( new Installer[]
				{ this.serviceProcessInstaller, this.serviceInstaller } );
		}
	}
}
