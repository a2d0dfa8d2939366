using System.Collections.Generic;
using System.IO;

namespace SecureResources
{
	// The service's string table, Resources/Strings.txt embedded in the exe: one "id<tab>text" line a string,
	// the id being the byte offset of the string's record (a 4-byte length, then the UTF-16 text) in the table.
	public static class NativeLoader
	{
		/// <summary>
		/// Loaded on first use of the class. A missing resource or a line without a tab then
		/// throws, wrapped in TypeInitializationException.
		/// </summary>
		private static readonly Dictionary<int, string> Strings = LoadStrings();

		public static string DecryptStringById( int id )
		{
			// An id not in the table throws KeyNotFoundException.
			return Strings[ id ];
		}

		private static Dictionary<int, string> LoadStrings()
		{
			var strings = new Dictionary<int, string>();
			using ( var reader = new StreamReader( typeof( NativeLoader ).Assembly.GetManifestResourceStream( "SecureResources.Strings.txt" ) ) ) {
				string line;
				while ( ( line = reader.ReadLine() ) != null ) {
					var separator = line.IndexOf( '\t' );
					// Only the first tab splits, so the text may hold tabs. A repeated id keeps
					// its last line.
					strings[ int.Parse( line.Substring( 0, separator ) ) ] = line.Substring( separator + 1 );
				}
			}
			return strings;
		}
	}
}
