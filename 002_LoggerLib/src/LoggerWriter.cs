using System;
using System.Collections.Generic;
using System.Threading;
using Netlib2.Basis;

namespace LoggerLib
{
	/// <summary>
	/// Queues timestamped lines and writes them to LoggerCore on its own thread, collapsing
	/// consecutive duplicates.
	/// </summary>
	internal class LoggerWriter : NetlibThread, IDisposable
	{
		private readonly object _lock = new object();
		
		private readonly List<LoggerMessage> _messages = new List<LoggerMessage>();
		
		private LoggerCore _core = new LoggerCore();
		
		private readonly Dictionary<LogTypes, string> _previousMessage = new Dictionary<LogTypes, string>();
		private readonly Dictionary<LogTypes, int> _previousMessageCount = new Dictionary<LogTypes, int>();
		
		public LoggerWriter() : base()
		{
			// init data
			_previousMessage[LogTypes.Debug] = "";
			_previousMessage[LogTypes.Common] = "";
			_previousMessageCount[LogTypes.Debug] = 0;
			_previousMessageCount[LogTypes.Common] = 0;
			
			Start();
		}

		public new void Dispose()
		{
			base.Dispose();
			
			if (_core != null)
			{
				// The thread has stopped: repeats not yet counted out and lines still queued are
				// written before the files close.
				lock (_lock)
				{
					foreach (var repeats in _previousMessageCount)
					{
						if (repeats.Value > 0) PushLow(repeats.Key, $"({repeats.Value}) - {_previousMessage[repeats.Key]}");
					}
					_messages.ForEach(_core.WriteLine);
					_messages.Clear();
				}
				_core.Dispose();
				_core = null;
			}
		}
		
		public void Push(bool isDebug, string message)
		{
			var logType = isDebug ? LogTypes.Debug : LogTypes.Common;
			
			// Repeats are only counted; the count is written as "(n) - text" once a different line
			// arrives. Callers log from any thread, so the count and the queue change under one lock.
			lock (_lock)
			{
				if (message == _previousMessage[logType])
				{
					_previousMessageCount[logType]++;
					return;
				}
				
				if (_previousMessageCount[logType] > 0)
				{
					PushLow(logType, $"({_previousMessageCount[logType]}) - {_previousMessage[logType]}");
				}
				
				PushLow(logType, message);
				
				_previousMessage[logType] = message;
				_previousMessageCount[logType] = 0;
			}
		}
		
		/// <summary>
		/// The timestamp is taken at queue time, not write time, so it stays accurate under
		/// backlog.
		/// </summary>
		private void PushLow(LogTypes logType, string message)
		{
			var dt = DateTime.Now;
			
			var udTicks = $"[{dt.Day:00}/{dt.Month:00}/{dt.Year:0000} {dt.Hour:00}:{dt.Minute:00}:{dt.Second:00}.{dt.Millisecond:000}] - " + message;
			
			lock (_lock)
			{
				_messages.Add(new LoggerMessage { Message = udTicks, MessageType = logType });
			}
		}
		
		public void Flush()
		{
			lock (_lock)
			{
				_core.Flush();
			}
		}

		protected override void Go()
		{
			int lastSleepCountdown = 0;
			// write log messages to file
			while (!IsTerminated)
			{
				LoggerMessage message = null;
				
				lock (_lock)
				{
					if (_messages.Count > 0)
					{
						message = _messages[0];
						_messages.RemoveAt(0);
					}
				}
				
				if (message != null)
				{
					_core.WriteLine(message);
					
					lastSleepCountdown++;
					// Yields for 1 ms after every LogWriterSleepsEveryIteration+1 writes so a
					// heavy backlog does not monopolize the CPU.
					if (lastSleepCountdown > LoggerSettings.LogWriterSleepsEveryIteration)
					{
						lastSleepCountdown = 0;
						Thread.Sleep(1);
					}
				}
				else
				{
					// Empty queue: polls every 25 ms.
					Thread.Sleep(25);
				}
			}
		}
	}
}
