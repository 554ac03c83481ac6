/*
 * String extension methods that feed the LoggerBasewrap singleton. _Log and _LogDebug find the
 * calling method in the stack trace and prefix the module and type names. _LogRaw passes the text
 * as the only "{0}" argument, so braces in it are kept as they are.
 */
using System.Diagnostics;

namespace LoggerLib
{
	public static class LoggerCorewrap
	{
		public static void Dispose()
		{
			LoggerBasewrap.Instance().Dispose();
		}
		
		public static void Flush()
		{
			LoggerBasewrap.Instance().Flush();
		}

		public static void _Log(this string format, params object[] args)
		{
			Log(false, format, args);
		}

		public static void _LogDebug(this string format, params object[] args)
		{
			Log(true, format, args);
		}

		private static void Log(bool isDebug, string format, params object[] args)
		{
			var stackTrace = new StackTrace();
			// Frame 0 is Log and frame 1 is _Log or _LogDebug, so frame 2 is their caller; frame 1
			// is the fallback on a shorter stack.
			var frame = stackTrace.GetFrame(2) ?? stackTrace.GetFrame(1);
			var method = frame.GetMethod();
			var methodName = method.Name;

			string typeName = Process.GetCurrentProcess().MainModule.ModuleName;

			if (method.DeclaringType != null) typeName = typeName + "." + method.DeclaringType.Name;

			LoggerBasewrap.Instance().Log(isDebug, typeName, methodName, format, args);
		}
		
		// raw logging (let server to reformat output), for debug/remote logging purposes
		public static void _LogRaw(this string message,  string methodType = "", string methodName = "")
		{
			LoggerBasewrap.Instance().Log(false, methodType, methodName, "{0}", message);
		}
		
	}
}
