using System.Configuration;
using System.IO;
using System.Xml.Linq;

namespace PELDEBEX.Utils.Configuration
{
	public static class GlobalConfigurationUtils
	{
		// Adds to the exe's .config each key of the given appSettings XML that it does not set yet,
		// so that ConfigurationManager.AppSettings holds them and a site's own values win.
		public static void InitConfiguration( byte[] appSettings )
		{
			var configuration = ConfigurationManager.OpenExeConfiguration( ConfigurationUserLevel.None );
			var settings = configuration.AppSettings.Settings;
			var added = false;
			using ( var stream = new MemoryStream( appSettings ) ) {
				foreach ( var setting in XElement.Load( stream ).Elements( "add" ) ) {
					var key = (string)setting.Attribute( "key" );
					// A key the .config already has, even with an empty value, is left as it is.
					// Only absent keys are added.
					if ( settings[ key ] == null ) {
						settings.Add( key, (string)setting.Attribute( "value" ) );
						added = true;
					}
				}
			}
			// Mono's Save drops an unmodified appSettings section from the file.
			if ( added ) {
				configuration.Save( ConfigurationSaveMode.Modified );
				// Without this, AppSettings would go on serving the section cached before the
				// save.
				ConfigurationManager.RefreshSection( "appSettings" );
			}
		}
	}
}
