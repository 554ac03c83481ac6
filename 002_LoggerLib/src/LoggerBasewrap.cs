using System;
using System.Threading;

namespace LoggerLib
{
	/// <summary>
	/// Process-wide singleton front end; formats a line and hands it to the shared LoggerWriter via
	/// OnLogLine.
	/// </summary>
	public class LoggerBasewrap : IDisposable
	{
		public delegate void DlgLogline(bool isDebug, string message);
		
		public event DlgLogline OnLogLine;
		
		private static readonly object Lock = new object();
		
		private static LoggerWriter _writer;
		private static LoggerBasewrap _instance;
		
		private static int _rootThreadId = 0;
		
		public static LoggerBasewrap Instance()
		{
			if (_instance == null)
			{
				lock (Lock)
				{
					if (_instance == null)
					{
						var instance = new LoggerBasewrap();
						var writer = new LoggerWriter();
						instance.OnLogLine = writer.Push;
						// Both objects are fully built and joined before being published, so a reader
						// outside the lock never sees a half-constructed instance.
						Thread.MemoryBarrier();
						_instance = instance;
						_writer = writer;
					}
				}
			}
			return _instance;
		}
		
		/// <summary>
		/// After this, the next Instance() call builds a fresh instance and writer.
		/// </summary>
		public void Dispose()
		{
			lock (Lock)
			{
				_writer.Dispose();
				_writer = null;
				_instance = null;
			}
		}
		
		public void Flush()
		{
			lock (Lock)
			{
				if (_writer == null) return;
				
				_writer.Flush();
			}
		}
		
		public void SetRootThreadId(int threadId)
		{
			lock (Lock)
			{
				_rootThreadId = threadId;
			}
		}
		
		public void Log(bool isDebug, string className, string methodName, string format, params object[] args)
		{
			if (!LoggerSettings.IsLoggingEnabled) return;
			
			string ticks = "";
			
			lock (Lock)
			{
				int currentThreadId = Thread.CurrentThread.ManagedThreadId;
				
				// Lines from the root thread carry no prefix; others get "{id} - ", e.g. "{7} - ".
				if (currentThreadId != _rootThreadId)
				{
					ticks = ticks + ("{" + currentThreadId.ToString("0") + "} - ");
				}
			}
			
			if (className != "" || methodName != "")
			{
				ticks = ticks + (className + "." + methodName + ": ");
			}
			
			// A line with no args is taken as it is, so braces in it are not format items; with args,
			// throws FormatException when the format expects more arguments than given.
			ticks = ticks + (args.Length > 0 ? string.Format(format, args) : format);
			
			OnLogLine?.Invoke(isDebug, ticks);
		}
	}
}
