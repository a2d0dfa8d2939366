using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.Utils.LogProvider
{
	public static class LogProviderUtils
	{
		// Logs to the console, as the configuration's Logging section says, or without one from Debug up.
		public static void InitLogging( IConfiguration configuration )
		{
			// A second call points AppLogger at a new factory. The first is still disposed at
			// exit.
			var factory = LoggerFactory.Create( builder => {
				if ( configuration != null ) {
					// Levels then come only from that section. Categories it does not name get the
					// factory's default minimum.
					builder.AddConfiguration( configuration.GetSection( "Logging" ) );
				} else {
					builder.SetMinimumLevel( LogLevel.Debug );
				}
				builder.AddConsole();
			} );
			// The console logger writes from a queue: flush it when the service ends by Environment.Exit.
			AppDomain.CurrentDomain.ProcessExit += ( sender, args ) => factory.Dispose();
			AppLogger.Factory = factory;
		}
	}
}
