using System;
using System.Diagnostics;
using System.Reflection;
using Netlib2;

namespace RempackLib {
	public static class LoggerWrap {
		public static void Instance ( string endPoint ) {
			LoggerNetbase.Instance ( endPoint );
		}

		public static void Dispose () {
			NetlibException.ExecuteNoException ( () => LoggerNetbase.Instance ().Dispose () );
		}

		public static DateTime LastPongTimestamp () {
			return LoggerNetbase.Instance ().LastPongTimestamp;
		}

		public static void Log ( this string format, params object[] args ) {
			// Frame 1 is the method that called Log.
			MethodBase methodInfo = new StackTrace ().GetFrame ( 1 ).GetMethod ();
			string methodName = methodInfo.Name;
			var methodType =
				Process.GetCurrentProcess ().MainModule.ModuleName;
			if ( methodInfo.DeclaringType != null ) {
				methodType += "." + methodInfo.DeclaringType.Name;
			}
			try {
				// Braces in a message passed with no args still go through Format and can throw
				// FormatException.
				LoggerNetbase.Instance ().Log ( String.Format ( format, args ), methodType, methodName );
			}
			catch ( RempackException ) {
				// in case of logger is not working, we don't have to care about exceptions
				// while some tests being executed.
			}
		}
	}
}
