using System.Configuration.Install;
using System.ServiceProcess;

namespace PELDEBEX.Deploy.WatchDog
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // ServiceBase.Run blocks until the service stops, so Main returns only at shutdown.
            ServiceBase[] ServicesToRun = new ServiceBase[] { new WatchDogService() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
