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
		/// console window when attaching fails. On Unix the process keeps its terminal and
		/// kernel32.dll does not exist.
		/// </summary>
		public static void InitConsole () {
			if ( Environment.OSVersion.Platform == PlatformID.Unix ) {
				return;
			}
			if ( !AttachConsole ( -1 ) ) {
				AllocConsole ();
			}
		}
	}
}
