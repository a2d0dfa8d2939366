/*
 * Entry point that sets the working folder to the executable's folder, loads the embedded app
 * settings and logging, logs whether the process is 64- or 32-bit, and then passes WatchDogService
 * to the service control manager, blocking until it stops.
 */
using System;
using Microsoft.Extensions.Logging;
using System.ServiceProcess;
using Monitoring;
using SecureResources;
using PELDEBEX.Deploy.WatchDog.Properties;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Configuration;
using PELDEBEX.Utils.LogProvider;
using System.Reflection;

namespace Launcher
{
	static class Program
	{
		private static ILogger logger;

		private static void Main()	
		{
			Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
			InitConfiguration();
			logger = AppLogger.CreateLogger( MethodBase.GetCurrentMethod()?.DeclaringType );
			logger.LogInformation( NativeLoader.DecryptStringById(0), ( IntPtr.Size == 8 ? 64 : 32 ) );
			ServiceBase.Run( new ServiceBase[] {
				new WatchDogService()
			});
		}


		private static void InitConfiguration()
		{
			GlobalConfigurationUtils.InitConfiguration( Resources.AppSettings );
			LogProviderUtils.InitLogging( null );
		}
	}
}
