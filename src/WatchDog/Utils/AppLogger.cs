/*
 * Hands out loggers from one shared factory; calling CreateLogger before it is set throws.
 */
using System;
using Microsoft.Extensions.Logging;

namespace PELDEBEX.Utils.Common
{
	public static class AppLogger
	{
		// Set by LogProviderUtils.InitLogging.
		internal static ILoggerFactory Factory;

		public static ILogger CreateLogger( Type type )
		{
			return Factory.CreateLogger( type );
		}
	}
}
