using System;
using System.Runtime.InteropServices;

namespace RempackLib {
	public class CmdConsole {
		[DllImport ( "kernel32.dll" )]
		public static extern Boolean AllocConsole ();

		[DllImport ( "kernel32.dll" )]
		public static extern Boolean AttachConsole ( Int32 pid );

		/// <summary>
		/// Attaches to the parent process console when there is one, and only allocates a new
		/// console window when attaching fails.
		/// </summary>
		public static void InitConsole () {
			if ( !AttachConsole ( -1 ) ) {
				AllocConsole ();
			}
		}
	}
}
