/*
 * Runs a Windows service whose background thread, about once a minute, looks up the install
 * location for a fixed product code and checks whether a process with the configured name is
 * running. While that process runs and the daily restart is on, it stops the target service once
 * per calendar day during the configured hour. It then ends the lingering process and starts the
 * service again. When the process is absent and a file is missing from the install folder, it
 * starts the target service. OnStart loads settings before the thread starts, and OnStop ends the
 * loop through the locked StopRequested flag.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Configuration;
using System.Threading;
using System.IO;
using System.Reflection;
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using SecureResources;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Win32;

namespace Monitoring
{
	class WatchDogService : ServiceBase
	{
		private string controlProcessName; // Имя процесса управления сервисом. 
		private string targetServiceName; // Имя сервиса
		private string installPath; // Строка пути установки сервиса. 
		private bool restartEnabled; // Рестартовать ли сервис. 
		private int restartHour; // В какой час рестартовать. 
		private DateTime lastRestartDate; // Последняя дата выполнения рестарта. 
		private Thread workerThread;
		private readonly object syncRoot;
		private static readonly ILogger Logger;
		/// <summary>
		/// Written by StopWorker and read by the worker thread, so it is only touched through
		/// StopRequested under syncRoot.
		/// </summary>
		private bool stopRequested;
		private IContainer components;
		/// <summary>
		/// Set once in the static constructor; the worker uses it on every pass to find the install
		/// location.
		/// </summary>
		private static readonly Guid ProductCode;
		
		public WatchDogService()
		{
			// No current date equals the date of MinValue, so the first pass inside the restart
			// hour qualifies.
			lastRestartDate = DateTime.MinValue;
			syncRoot = new object();
			InitializeComponent();
		}
		
		
		
		
		protected override void OnStart( string[] args )
		{
			Logger.LogInformation( NativeLoader.DecryptStringById(132) );
			// Settings must be in place before the thread starts, because the loop reads these
			// fields without locking.
			LoadSettings();
			StartWorker();
			Logger.LogInformation( NativeLoader.DecryptStringById(220) );
		}

		
		protected override void OnStop()
		{
			Logger.LogInformation( NativeLoader.DecryptStringById(300) );
			StopWorker();
			Logger.LogInformation( NativeLoader.DecryptStringById(388) );
		}

		
		/// <summary>
		/// A missing process or service name, a non-numeric hour or any other exception while
		/// reading ends the process with exit code 1.
		/// </summary>
		private void LoadSettings()
		{
			try {
				controlProcessName = ConfigurationManager.AppSettings[NativeLoader.DecryptStringById(468)];
				if ( string.IsNullOrEmpty( controlProcessName ) ) {
					Logger.LogError( NativeLoader.DecryptStringById(508) );
					Environment.Exit( 1 );
				} else {
					Logger.LogInformation( NativeLoader.DecryptStringById(612), controlProcessName );
				}

				targetServiceName = ConfigurationManager.AppSettings[NativeLoader.DecryptStringById(696)];
				if ( string.IsNullOrEmpty( targetServiceName ) ) {
					Logger.LogError( NativeLoader.DecryptStringById(736) );
					Environment.Exit( 1 );
				} else {
					Logger.LogInformation( NativeLoader.DecryptStringById(840), targetServiceName );
				}

				// The restart is on only when the setting equals one exact string; a missing key
				// gives null and therefore false.
				restartEnabled = ConfigurationManager.AppSettings[NativeLoader.DecryptStringById(924)] == NativeLoader.DecryptStringById(950);
				// An empty hour turns the restart off even if the switch is on. A value such as
				// "3" gives restartHour 3, while a value outside 0 to 23 never equals
				// DateTime.Now.Hour, so no restart occurs.
				if ( string.IsNullOrEmpty( ConfigurationManager.AppSettings[NativeLoader.DecryptStringById(958)] ) ) {
					restartEnabled = false;
				} else {
					try {
						restartHour = Convert.ToInt32( ConfigurationManager.AppSettings[NativeLoader.DecryptStringById(958)] );
					} catch ( Exception ex ) {
						Logger.LogError( ex, NativeLoader.DecryptStringById(992) );
						Environment.Exit( 1 );
					}
				}

			} catch ( Exception ex ) {
				Logger.LogError( ex, NativeLoader.DecryptStringById(1084) );
				Environment.Exit( 1 );
			}
		}
		
		public bool StopRequested
		{
			get
			{
				// The lock is needed because OnStop and the worker thread use the flag from
				// different threads.
				using ( TimedLock.Lock( syncRoot ) ) {
					return stopRequested;
				}
			}
			set
			{
				using ( TimedLock.Lock( syncRoot ) ) {
					stopRequested = value;
				}
			}
		}

		
		private void StartWorker()
		{
			workerThread = new Thread( WorkerLoop );
			workerThread.Name = NativeLoader.DecryptStringById(84);
			// Cleared before Start, so a flag left true by an earlier stop does not end the new
			// loop at once.
			this.StopRequested = false;
			workerThread.Start();
		}

		
		private void StopWorker()
		{
			this.StopRequested = true;
			try {
				// Waits at most 10 seconds. The loop checks the flag every second while idle, but
				// not during a restart sequence, which can take minutes. The result of Join is not
				// checked.
				workerThread.Join( 10000 );
			} catch ( Exception ex ) {
				Logger.LogError( ex, NativeLoader.DecryptStringById(1162) );
			}
		}

		
		private void WorkerLoop()
		{
			while ( !this.StopRequested ) {
				try {
					string homePath = new WindowsInstaller().GetInstallLocation( ProductCode );

					// continue still runs the finally block, so an empty location leads to the
					// usual one-minute pause rather than a tight loop.
					if ( string.IsNullOrEmpty( homePath ) ) {
						continue;
					}

					if ( homePath != installPath ) {
						installPath = homePath;
						Logger.LogInformation( NativeLoader.DecryptStringById(1228), installPath );
					}

					if ( Process.GetProcessesByName( controlProcessName ).Length != 0 ) {
						// Рестарт сервиса. 
						if ( restartEnabled ) {
							DateTime now = DateTime.Now;
							// Example: with restartHour 3, the first pass at 03:00 restarts the
							// service and stores today. Later passes that day are skipped until
							// 03:00 the next day.
							if ( now.Date != lastRestartDate.Date && now.Hour == restartHour ) {
								Logger.LogDebug( NativeLoader.DecryptStringById(1328) );
								var serviceController = new ServiceController( targetServiceName );

								// Остановка сервиса. 
								try {
									Logger.LogDebug( NativeLoader.DecryptStringById(1398) );
									serviceController.Stop();
									serviceController.WaitForStatus( ServiceControllerStatus.Stopped, TimeSpan.FromMinutes( 3 ) );
									Logger.LogDebug( NativeLoader.DecryptStringById(1454) );
								} catch ( Exception exception ) {
									Logger.LogError( exception, NativeLoader.DecryptStringById(1502) );
								}

								// Убить процесс статуса, если он еще существует. 
								var processList = Process.GetProcessesByName( controlProcessName );
								// Only the first matching process is waited on, for up to one
								// minute, and killed if it is still alive.
								if ( processList.Length != 0 ) {
									try {
										// Ждать до 1 минуты окончания. 
										if ( !processList[ 0 ].WaitForExit( 60000 ) && !processList[ 0 ].HasExited ) {
											Logger.LogDebug( NativeLoader.DecryptStringById(1566) );
											processList[ 0 ].Kill();
										}
									} catch ( Exception exception ) {
										Logger.LogError( exception, NativeLoader.DecryptStringById(1636) );
									}
								}

								Thread.Sleep( 60000 ); // 1 минута, на всякий случай. 

								// Запуск сервиса. 
								try {
									Logger.LogDebug( NativeLoader.DecryptStringById(1716) );
									serviceController.Start();
									serviceController.WaitForStatus( ServiceControllerStatus.Running, TimeSpan.FromMinutes( 10 ) );
									Logger.LogDebug( NativeLoader.DecryptStringById(1772) );
								} catch ( Exception exception ) {
									Logger.LogError( exception, NativeLoader.DecryptStringById(1820) );
									// Because lastRestartDate is left unchanged, the next pass a
									// minute later retries the whole sequence while the hour still
									// matches.
									continue;
								}

								lastRestartDate = now;
							}
						}
					} else {
						// Убедиться что сервис работает. 
						if ( !File.Exists( Path.Combine( installPath, NativeLoader.DecryptStringById(1886) ) ) ) {
							// Reached when the control process is absent and the file is missing
							// under installPath. Any exception from Start or WaitForStatus falls
							// to the outer catch and is logged.
							var serviceController = new ServiceController( targetServiceName );
							Logger.LogDebug( NativeLoader.DecryptStringById(1716) );
							serviceController.Start();
							serviceController.WaitForStatus( ServiceControllerStatus.Running, TimeSpan.FromMinutes( 10 ) );
							Logger.LogDebug( NativeLoader.DecryptStringById(1772) );
						}
					}
				} catch ( Exception ex ) {
					Logger.LogError( ex, NativeLoader.DecryptStringById(1904) );
				} finally {
					// Просыпаться раз в 1 мин. 
					for ( var i = 0; i < 60; i++ ) {
						// Sleeping in one-second steps lets StopWorker end the pause within about
						// a second instead of a full minute.
						if ( this.StopRequested ) {
							break;
						}
						Thread.Sleep( 1000 );
					}
				}
			}
		}
		
		protected override void Dispose( bool disposing )
		{
			if ( disposing && components != null ) {
				components.Dispose();
			}

			base.Dispose( disposing );
		}

		/// <summary>
		/// This service name has to match the one that ProjectInstaller registers; the same lookup
		/// also names the worker thread.
		/// </summary>
		private void InitializeComponent()
		{
			this.ServiceName = NativeLoader.DecryptStringById(84);
		}
		
		static WatchDogService()
		{
			Logger = AppLogger.CreateLogger( MethodBase.GetCurrentMethod()?.DeclaringType );
			// The Guid constructor throws on a malformed string, which would make the type
			// initializer fail before any instance exists.
			ProductCode = new Guid( NativeLoader.DecryptStringById(1944) );
		}
	}
}
