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
				// A message passed with no args is sent as it is, so braces in it are not format items.
				LoggerNetbase.Instance ().Log ( args.Length > 0 ? String.Format ( format, args ) : format, methodType, methodName );
			}
			catch ( RempackException ) {
				// in case of logger is not working, we don't have to care about exceptions
				// while some tests being executed.
			}
		}
	}
}
