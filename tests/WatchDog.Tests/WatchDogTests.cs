/*
 * Runs WatchDog.exe under mono-service through ServiceRun and judges each scenario by the log text
 * and exit code. A few tests check ProjectInstaller, NativeLoader and TimedLock in this process
 * instead. Each ServiceRun has its own temp folder, config and registry, and disposing it kills
 * what it started. Scenarios vary the site's appSettings, whether MarkInstalled registers the
 * product, whether exit.ok exists, and whether a process runs under the configured
 * MonitorProcessName.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using PELDEBEX.Deploy.WatchDog;
using PELDEBEX.Utils.Common;
using SecureResources;
using Xunit;

namespace WatchDog.Tests
{
	public class WatchDogTests
	{
		// A name that no other process has.
		private static string ControlProcessName()
		{
			// "wdctl" plus 8 hex digits makes 13 characters, within the 15 that
			// StartControlProcess allows.
			return "wdctl" + Guid.NewGuid().ToString( "N" ).Substring( 0, 8 );
		}

		[Fact]
		public void StartsWithTheSiteSettingsAndStopsOnSigterm()
		{
			var name = ControlProcessName();
			// With no MarkInstalled call, the run's registry folder has no Uninstall key for the
			// product.
			using ( var run = new ServiceRun( "MonitorProcessName=" + name ) ) {
				run.Start();
				Assert.True( run.WaitFor( "Started InfoFlo Server Monitor service" ), run.Output );
				Assert.Contains( "Starting WatchDog launcher as", run.Output );
				// The site's key wins over the embedded one; the others come from the embedded settings.
				Assert.Contains( "MonitorProcessName: " + name, run.Output );
				Assert.Contains( "MonitorServiceName: InfoFlo Server", run.Output );
				// InfoFlo Server is not installed: the worker does nothing else.
				Thread.Sleep( 2000 );
				// The two-second sleep gives the worker time to log either line if it acted.
				Assert.DoesNotContain( "Found service installed at", run.Output );
				Assert.DoesNotContain( "Starting InfoFlo server...", run.Output );
				// Stop sends SIGTERM and also fails the test unless the service ends within 15
				// seconds.
				Assert.Equal( 0, run.Stop() );
				Assert.Contains( "Stopped InfoFlo Server Monitor service", run.Output );
			}
		}

		[Fact]
		public void RevivesTheServiceWhenItsProcessIsGone()
		{
			using ( var run = new ServiceRun( "MonitorProcessName=" + ControlProcessName() ) ) {
				// This writes InstallLocation as InstallFolder, which the found-service log line
				// must repeat exactly.
				run.MarkInstalled();
				run.Start();
				Assert.True( run.WaitFor( "Found service installed at: " + run.InstallFolder ), run.Output );
				Assert.True( run.WaitFor( "Starting InfoFlo server..." ), run.Output );
				// Mono has no service manager on Linux: the start fails, and that is logged.
				Assert.True( run.WaitFor( "Unknown exception!" ), run.Output );
			}
		}

		// exit.ok keeps a stopped InfoFlo Server down; no AutoRestartHour means no daily restart.
		[Theory]
		[InlineData( true )]
		[InlineData( false )]
		public void LeavesTheServiceAlone( bool exitOk )
		{
			var name = ControlProcessName();
			// WatchDog.exe.config sets every key already, as after a first start.
			using ( var run = new ServiceRun( "MonitorProcessName=" + name, "MonitorServiceName=InfoFlo Server", "AutoRestart=on", "AutoRestartHour=" ) ) {
				run.MarkInstalled();
				// When true, exit.ok exists and no process runs; when false, there is no exit.ok,
				// but a process with the monitored name is alive.
				if ( exitOk ) {
					File.WriteAllText( Path.Combine( run.InstallFolder, "exit.ok" ), "" );
				} else {
					run.StartControlProcess( name );
				}
				run.Start();
				Assert.True( run.WaitFor( "Found service installed at" ), run.Output );
				Thread.Sleep( 2000 );
				// Neither a revive nor a daily restart may be logged.
				Assert.DoesNotContain( "Starting InfoFlo server...", run.Output );
				Assert.DoesNotContain( "Auto-restarting InfoFlo server...", run.Output );
			}
		}

		[Fact]
		public void RestartsTheServiceInItsHour()
		{
			var name = ControlProcessName();
			// Setting the current local hour makes the daily restart due as soon as the worker
			// checks.
			using ( var run = new ServiceRun( "MonitorProcessName=" + name, "AutoRestartHour=" + DateTime.Now.Hour ) ) {
				run.MarkInstalled();
				// This process is the one the restart has to end after the stop fails.
				var control = run.StartControlProcess( name );
				run.Start();
				Assert.True( run.WaitFor( "Auto-restarting InfoFlo server..." ), run.Output );
				Assert.True( run.WaitFor( "Failed to stop InfoFlo Server!" ), run.Output );
				// The process outlives the stop: it is killed.
				Assert.True( run.WaitFor( "Killing InfoFlo Server process...", 75 ), run.Output );
				// The kill must end the copy of sleep within five seconds.
				Assert.True( control.WaitForExit( 5000 ) );
				// A minute later the service is started again.
				Assert.True( run.WaitFor( "Failed to start InfoFlo Server!", 75 ), run.Output );
				// IndexOf finds first occurrences, so this also proves no start was logged before
				// the kill.
				Assert.True( run.Output.IndexOf( "Starting InfoFlo server..." ) > run.Output.IndexOf( "Killing InfoFlo Server process..." ), run.Output );
			}
		}

		[Theory]
		[InlineData( "MonitorProcessName=", "Please configure MonitorProcessName in App.config!" )]
		[InlineData( "MonitorServiceName=", "Please configure MonitorServiceName in App.config!" )]
		[InlineData( "AutoRestartHour=x", "Invalid AutoRestartHour value in App.config!" )]
		public void ExitsWithOneOnABadSetting( string setting, string error )
		{
			// Each case overrides one embedded key with an empty or non-numeric value.
			using ( var run = new ServiceRun( setting ) ) {
				run.Start();
				// WaitForExit fails with the output as message unless the service ends within 15
				// seconds.
				Assert.Equal( 1, run.WaitForExit() );
				Assert.Contains( error, run.Output );
			}
		}

		[Fact]
		public void InstallutilRegistersTheServiceUnderItsName()
		{
			using ( var run = new ServiceRun() ) {
				// installutil.exe is taken from beside the core library of the Mono running the
				// tests.
				var installutil = Path.Combine( Path.GetDirectoryName( typeof( object ).Assembly.Location ), "installutil.exe" );
				// It takes a path that begins with / for an option: it runs in the service's folder.
				var process = Process.Start( new ProcessStartInfo( "mono", installutil + " WatchDog.exe" ) {
					WorkingDirectory = run.Folder,
					UseShellExecute = false,
					RedirectStandardOutput = true
				} );
				var output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				Assert.Equal( 0, process.ExitCode );
				Assert.Contains( "OnCommitted", output );
			}
			// This runs after the using block has deleted the run's folder and builds the
			// installer in this process.
			var serviceInstaller = new ProjectInstaller().Installers.OfType<ServiceInstaller>().Single();
			Assert.Equal( "InfoFlo Server Monitor", serviceInstaller.ServiceName );
		}

		[Fact]
		public void AnIdResolvesToItsText()
		{
			// The Dictionary indexer throws KeyNotFoundException for an id with no line in the
			// table.
			Assert.Equal( "InfoFlo Server Monitor", NativeLoader.DecryptStringById( 84 ) );
			Assert.Equal( "exit.ok", NativeLoader.DecryptStringById( 1886 ) );
		}

		[Fact]
		public void TimedLockKeepsASecondThreadOutUntilDisposed()
		{
			var target = new object();
			var entered = new ManualResetEventSlim();
			// Lock waits up to 10 seconds for the monitor and then throws TimeoutException.
			using ( TimedLock.Lock( target ) ) {
				new Thread( () => {
					using ( TimedLock.Lock( target ) ) {
						entered.Set();
					}
				} ).Start();
				// At 500 ms the second thread is still blocked, well before its own 10-second
				// timeout.
				Assert.False( entered.Wait( 500 ) );
			}
			// Dispose releases the monitor, so the second thread enters and sets the event.
			Assert.True( entered.Wait( 5000 ) );
		}
	}
}
