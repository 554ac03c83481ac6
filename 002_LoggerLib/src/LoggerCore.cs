/*
 * Writes log lines to one file per kind (Common, and Debug when enabled), beside the executable
 * and named after the process. WriteLine writes under _lock and marks the kind as updated, and a
 * timer flushes every kind every MillisecondsBeforeFlush ms. Flush closes each updated writer,
 * rotates its file once the file reaches the size limit, and reopens it for appending. Dispose
 * stops the timer, writes a trailer line to each log and closes the files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace LoggerLib
{
	internal class LoggerCore : IDisposable
	{
		private readonly Timer _flushTimer;
		
		private readonly object _lock = new object();
		
		/// <summary>
		/// A null entry means a reopen failed, and Debug has no entry when the debug log is
		/// disabled; WriteLine skips a kind in either case.
		/// </summary>
		private readonly Dictionary<LogTypes, StreamWriter> _logWriter = new Dictionary<LogTypes, StreamWriter>();
		/// <summary>
		/// Holds the path each kind writes to; OpenLogFile replaces these placeholders.
		/// </summary>
		private readonly Dictionary<LogTypes, string> _composedName = new Dictionary<LogTypes, string>();
		private readonly Dictionary<LogTypes, bool> _isLogWasUpdated = new Dictionary<LogTypes, bool>();
		
		/// <summary>
		/// Counts lines of both kinds since the last line-triggered flush.
		/// </summary>
		private int _linesWritten;
		
		private readonly string _rootDirPath;
		
		public LoggerCore()
		{
			_rootDirPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
			
			_composedName[LogTypes.Common] = "dummy.log";
			_composedName[LogTypes.Debug] = "dummy_debug.log";
			
			_isLogWasUpdated[LogTypes.Common] = false;
			_isLogWasUpdated[LogTypes.Debug] = false;
			
			// With logging disabled no file is opened and no timer starts, so WriteLine finds no
			// writer and returns.
			if (!LoggerSettings.IsLoggingEnabled) return;
			
			OpenLogFile();
			
			// A due time of 0 makes the first flush run at once, then once every period.
			_flushTimer = new Timer(FlushTimerCallback, null, 0, LoggerSettings.MillisecondsBeforeFlush);
		}
		public void Dispose()
		{
			_flushTimer?.Dispose();
			
			// The trailer goes to each kind; a kind with no open writer drops it in WriteLine.
			WriteLine(new LoggerMessage { Message = "........................................................:' XDSP logger v1.0 ':.", MessageType = LogTypes.Common });
			WriteLine(new LoggerMessage { Message = "........................................................:' XDSP logger v1.0 ':.", MessageType = LogTypes.Debug });
			
			CloseLogFile();
		}
		
		private void FlushTimerCallback(object sender)
		{
			Flush();
		}
		
		public void Flush(LogTypes reqLogType = LogTypes.All)
		{
			lock (_lock)
			{
				// The keys are copied so that setting entries inside the loop does not affect the
				// enumeration.
				foreach (var key in _logWriter.Keys.ToArray())
				{
					var writer = _logWriter[key];

					if (reqLogType != LogTypes.All && key != reqLogType) continue;
					
					if (writer != null && _isLogWasUpdated[key])
					{
						// The file must be closed before RotateFile can measure, move or delete
						// it, then it is reopened in append mode. A rotation that fails (the file
						// held or removed by another process) leaves the file as it is; a reopen
						// that fails leaves the type unwritten, as in OpenLogFile.
						writer.Flush();
						writer.Close();
						writer.Dispose();
						_logWriter[key] = null;

						string fileName = _composedName[key];

						try
						{
							RotateFile(fileName);
						}
						catch
						{
							// not rotated this time
						}

						try
						{
							_logWriter[key] = new StreamWriter(fileName, true);
						}
						catch
						{
							// failed to open, the type is skipped by WriteLine
						}
					}
				}
			}
		}
		
		private void RotateFile(string fileNameTemplate)
		{
			var fi = new FileInfo(fileNameTemplate);

			// A file below the limit (1048576 bytes by default) is left alone.
			if (fi.Length < LoggerSettings.RotateLogAfterSizeBytes) return;
			
			// With a count of zero or less, the full file is deleted and then reopened empty.
			if (LoggerSettings.MaxRotatedLogsCount < 1) 
			{
				File.Delete(fileNameTemplate);
				return;
			}

			var folderName = Path.GetDirectoryName(fileNameTemplate);

			var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fileNameTemplate);
			var fileNameExtension = Path.GetExtension(fileNameTemplate);
			// For "app.log" the pattern is "app_??.log", which matches copies such as
			// "app_01.log".
			var nextAvailableFilename = $"{fileNameWithoutExtension}_??{fileNameExtension}";

			var files = Directory.EnumerateFiles($"{folderName}", nextAvailableFilename).OrderBy(file => file).ToList();

			// Drops entries from the end of the name-ordered list (the oldest copies) until one slot is free for the
			// current file.
			while (files.Count >= LoggerSettings.MaxRotatedLogsCount)
			{
				string filename = files.Last();
				File.Delete(filename);
				files.Remove(filename);
			}
			
			// Example with MaxRotatedLogsCount 3 and the copies _01 and _02: nothing is deleted,
			// the list becomes [app, _01, _02], and the loop moves _02 to _03, _01 to _02 and app
			// to _01. Working from the highest index keeps each target name free; with the default
			// of 1, _01 is deleted first and app becomes _01.
			files.Insert(0, fileNameTemplate);

			for (int i = files.Count - 1; i >= 0; i--)
			{
				string newFilename = $"{folderName}\\{fileNameWithoutExtension}_{i + 1:D2}{fileNameExtension}";
				
				File.Move(files[i], newFilename);
			}
		}
		
		private void OpenLogFile()
		{
			lock (_lock)
			{
				string rawName = $"{_rootDirPath}\\{Process.GetCurrentProcess().ProcessName}";
				
				foreach (LogTypes logType in _composedName.Keys.ToArray())
				{
					if (!LoggerSettings.IsDebugLogEnabled && logType == LogTypes.Debug) continue;
					
					string fileName = rawName + ".log";
					
					if (logType == LogTypes.Debug) 
						fileName = rawName + "_debug.log";
						
					// Up to ten names are tried; from the second try on, a digit follows the
					// extension, as in "app.log1" through "app.log9".
					for (int i = 0; i < 10; i++)
					{
						_composedName[logType] = fileName;
						
						if (i > 0) _composedName[logType] += i.ToString("0");

						try
						{
							_logWriter[logType] = new StreamWriter(_composedName[logType], true);
							break;
						}
						catch
						{
							// failed to open, try next ...
						}
					}
					
					// If every attempt failed, the kind has no writer and its lines are dropped.
					if (!_logWriter.ContainsKey(logType) || _logWriter[logType] == null) Console.Write(@"General error: unable to open logfile for output");
				}
			}
		}
		
		private void CloseLogFile()
		{
			lock (_lock)
			{
				foreach (var sr in _logWriter.Values)
				{
					if (sr == null) continue;
					
					sr.Flush();
					sr.Close();
					sr.Dispose();    
				}
				
				_logWriter.Clear();
			}
		}
		
		public void WriteLine(LoggerMessage message)
		{
			lock (_lock)
			{
				var logMessageType = message.MessageType;
				
				if (!_logWriter.ContainsKey(logMessageType) || _logWriter[logMessageType] == null) return;

				_isLogWasUpdated[logMessageType] = true;
				
				if (LoggerSettings.IsOutputToConsole) 
					Console.WriteLine(message.Message);
				
				_logWriter[logMessageType].WriteLine(message.Message);
				
				_linesWritten++;
				
				// The counter is shared by both kinds, so with LinesBeforeFlush at 100 the 101st
				// line flushes only that line's kind.
				if (_linesWritten <= LoggerSettings.LinesBeforeFlush) return;
				
				_linesWritten = 0;
				Flush(logMessageType);
			}
		}
		
	}
}
