/*
 * Exposes the configuration client as string extension methods and static calls. A key starting
 * with "/" is used as given; any other key is prefixed with the process module name and the
 * calling method's declaring type. Each request then goes through the ConfigNetbase instance,
 * whose Instance(endPoint) must have run first.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using Netlib2;
using Netlib2.Timestamps;

namespace RempackLib {
	public static class ConfigWrap {
		private const string JsonDelimiter = "/";

		public static void Instance ( string endPoint ) {
			ConfigNetbase.Instance ( endPoint );
		}

		public static void Dispose () {
			ConfigNetbase.Instance ().Dispose ();
		}

		public static NetlibMasterTime MasterTime () {
			return ConfigNetbase.MasterTime;
		}

		public static void WaitForMasterTimeSynced () {
			using ( var terminateHandler = new TerminateHandler () ) {
				MasterTime ().WaitUntilValid ( terminateHandler.TerminateEvent );
			}
		}

		private static string GetMethodTypeName () {
			// Frame 0 is this method and frame 1 the CfgGet-style caller, so frame 2 is the user's
			// method; from a type Foo in app.exe, key "port" becomes "app/Foo/port".
			var methodInfo = new StackTrace ().GetFrame ( 2 ).GetMethod ();
			var retValue = Path.GetFileNameWithoutExtension ( Process.GetCurrentProcess ().MainModule.ModuleName ) + JsonDelimiter;
			if ( methodInfo.DeclaringType != null ) {
				retValue += methodInfo.DeclaringType.Name;
			}
			else {
				retValue += "Global";
			}
			return retValue;
		}

		public static void CfgSet ( this string pathname, Object setValue ) {
			var realPathname = pathname;
			if ( !pathname.StartsWith ( JsonDelimiter ) ) {
				realPathname = GetMethodTypeName () + JsonDelimiter + pathname;
			}
			ConfigNetbase.Instance ().SetCfg ( realPathname, setValue );
		}

		public static string CfgGet ( this string pathname, Object defValue = null ) {
			var realPathname = pathname;
			if ( !pathname.StartsWith ( JsonDelimiter ) ) {
				realPathname = GetMethodTypeName () + JsonDelimiter + pathname;
			}
			return (string)ConfigNetbase.Instance ().GetCfg ( realPathname, defValue );
		}

		public static int CfgGetInt ( this string pathname, Object defValue = null ) {
			var realPathname = pathname;
			if ( !pathname.StartsWith ( JsonDelimiter ) ) {
				realPathname = GetMethodTypeName () + JsonDelimiter + pathname;
			}
			// The reply is turned to text and parsed with invariant culture, so a stored 42 or
			// "42" both give 42; non-numeric text throws FormatException.
			return int.Parse ( ConfigNetbase.Instance ().GetCfg ( realPathname, defValue ).ToString (), CultureInfo.InvariantCulture );
		}

		public static object CfgGetObject ( this string pathname, Object defValue = null ) {
			var realPathname = pathname;
			if ( !pathname.StartsWith ( JsonDelimiter ) ) {
				realPathname = GetMethodTypeName () + JsonDelimiter + pathname;
			}
			return ConfigNetbase.Instance ().GetCfg ( realPathname, defValue );
		}
	}
}
