using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using SecureResources;
using Xunit;

namespace WatchDog.Tests
{
	// WatchDog.exe run as a site runs it, under mono-service, from its own copy of the output folder,
	// with its own WatchDog.exe.config, lock file and Mono registry.
	class ServiceRun : IDisposable
	{
		/// <summary>
		/// Each run gets a fresh folder, so parallel runs share no config, lock or registry.
		/// </summary>
		public readonly string Folder = Path.Combine( Path.GetTempPath(), "watchdog-" + Guid.NewGuid().ToString( "N" ) );
		private readonly StringBuilder output = new StringBuilder();
		private Process service;
		private Process control;

		// settings: the site's own appSettings, as "key=value" pairs.
		public ServiceRun( params string[] settings )
		{
			// Creating InstallFolder also creates Folder, which the copies below go into.
			Directory.CreateDirectory( InstallFolder );
			foreach ( var file in Directory.GetFiles( AppDomain.CurrentDomain.BaseDirectory ) ) {
				File.Copy( file, Path.Combine( Folder, Path.GetFileName( file ) ) );
			}
			var appSettings = new StringBuilder( "<configuration><appSettings>" );
			foreach ( var setting in settings ) {
				// A pair without '=' throws. Text after a second '=' is dropped. "key=" gives an
				// empty value. Values go into the XML unescaped.
				var pair = setting.Split( '=' );
				appSettings.AppendFormat( "<add key=\"{0}\" value=\"{1}\" />", pair[ 0 ], pair[ 1 ] );
			}
			var config = Path.Combine( Folder, "WatchDog.exe.config" );
			// The appSettings element goes right after the opening tag. The copied config must
			// hold "<configuration>" exactly as written.
			File.WriteAllText( config, File.ReadAllText( config ).Replace( "<configuration>", appSettings + "</appSettings>" ) );
		}

		public string InstallFolder => Path.Combine( Folder, "InfoFlo" );

		public string Output
		{
			get
			{
				lock ( output ) {
					return output.ToString();
				}
			}
		}

		// Registers InfoFlo Server as installed in InstallFolder, as Mono keeps the registry: a folder a key.
		public void MarkInstalled()
		{
			// The folder name ends in string 1944 of the table, lower-cased like the rest of the
			// path.
			var key = Path.Combine( Folder, "registry/LocalMachine/software/microsoft/windows/currentversion/uninstall/{" + NativeLoader.DecryptStringById( 1944 ).ToLowerInvariant() + "}" );
			Directory.CreateDirectory( key );
			File.WriteAllText( Path.Combine( key, "values.xml" ), "<values><value name=\"InstallLocation\" type=\"string\">" + InstallFolder + "</value></values>" );
		}

		// Runs a process under a name of its own (at most 15 characters): a copy of sleep.
		public Process StartControlProcess( string name )
		{
			var path = Path.Combine( Folder, name );
			// The copy's file name becomes the process name that MonitorProcessName is matched
			// against.
			File.Copy( "/bin/sleep", path );
			// Sleeping 600 seconds outlives any test; Dispose kills it.
			control = Process.Start( path, "600" );
			return control;
		}

		public void Start()
		{
			// A lock file of its own keeps one run's lock from stopping another's service.
			var info = new ProcessStartInfo( "mono-service", "-l:" + Path.Combine( Folder, "lock" ) + " --debug " + Path.Combine( Folder, "WatchDog.exe" ) ) {
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};
			// WindowsInstaller then reads the registry MarkInstalled wrote in this run's folder.
			info.EnvironmentVariables[ "MONO_REGISTRY_PATH" ] = Path.Combine( Folder, "registry" );
			service = new Process { StartInfo = info };
			// Both streams call this on pool threads, hence the lock. The final call, with null
			// Data, adds an empty line.
			DataReceivedEventHandler append = ( sender, args ) => { lock ( output ) { output.AppendLine( args.Data ); } };
			service.OutputDataReceived += append;
			service.ErrorDataReceived += append;
			service.Start();
			service.BeginOutputReadLine();
			service.BeginErrorReadLine();
		}

		// Waits until the service has logged the text; false when it has not within the time.
		public bool WaitFor( string text, int seconds = 20 )
		{
			// It polls every 100 ms, so 20 seconds means up to 200 checks.
			for ( var tenths = 0; tenths < seconds * 10 && !Output.Contains( text ); tenths++ ) {
				Thread.Sleep( 100 );
			}
			return Output.Contains( text );
		}

		// The service's exit code, once it has ended within 15 seconds.
		public int WaitForExit()
		{
			Assert.True( service.WaitForExit( 15000 ), Output );
			// Without a timeout, WaitForExit also waits for the redirected output to drain, so
			// Output is complete.
			service.WaitForExit();
			return service.ExitCode;
		}

		// Ends the service as the system does, by SIGTERM.
		public int Stop()
		{
			Process.Start( "kill", "-TERM " + service.Id ).WaitForExit();
			return WaitForExit();
		}

		public void Dispose()
		{
			foreach ( var process in new[] { service, control } ) {
				if ( process != null && !process.HasExited ) {
					process.Kill();
					process.WaitForExit();
				}
			}
			// This runs after both processes have ended, so nothing still writes into Folder.
			Directory.Delete( Folder, true );
		}
	}
}
