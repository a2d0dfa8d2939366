using System;
using Microsoft.Win32;

namespace PELDEBEX.Utils.Win32
{
	public class WindowsInstaller
	{
		// The install folder of a product from its Windows Installer registration; null when it is not installed.
		public string GetInstallLocation( Guid productCode )
		{
			// The key name is the product code in braces, upper-cased. A missing key, or a value
			// that is not a string, gives null.
			using ( var key = Registry.LocalMachine.OpenSubKey( @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + productCode.ToString( "B" ).ToUpperInvariant() ) ) {
				return key?.GetValue( "InstallLocation" ) as string;
			}
		}
	}
}
