using System;
using System.Threading;

namespace PELDEBEX.Utils.Common
{
	// Holds an object's monitor, taken within a time limit, until it is disposed.
	public class TimedLock : IDisposable
	{
		private readonly object target;

		private TimedLock( object target )
		{
			this.target = target;
		}

		public static TimedLock Lock( object target )
		{
			// The wait is ten seconds. On timeout nothing is held, so there is no instance to
			// dispose.
			if ( !Monitor.TryEnter( target, TimeSpan.FromSeconds( 10 ) ) ) {
				throw new TimeoutException( "Timed out waiting for a lock." );
			}
			return new TimedLock( target );
		}

		public void Dispose()
		{
			// This must run on the thread that took the lock, and only once. Otherwise
			// Monitor.Exit throws SynchronizationLockException.
			Monitor.Exit( target );
		}
	}
}
