/*
 * Receives log chunks and ping replies from other processes through a NetlibClient, forwards each
 * line to OnLogLine and to this process's own log, and tracks whether each sender is still alive.
 * Every incoming message registers its sender endpoint in two dictionaries that share _lock with
 * the background loop. Go pings at most one due client per pass and drops clients that have not
 * answered for 5000 ms, raising a hang or crash event depending on whether the process id still
 * exists locally. A "quit" ping removes the client and raises OnModuleQuit, while the shutdown
 * methods send "shutdown" pings out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Netlib2;
using Netlib2.Basis;
using Netlib2.Interfaces;
using RempackLib;

namespace LoggerLib
{
	public class LogListener : NetlibThread, IDisposable, INetlibHandler
	{
		private const int PingEveryMs = 1000;
		private const int InstanceDeadAfterMs = 5000;
		
		public delegate void DlgOnLogLine(string line);
		public delegate void DlgOnModuleHang(int processId);
		
		public delegate void DlgOnModuleCrashed(int processId);
		
		public delegate void DlgOnModuleQuit(int processId);
		
		public DlgOnLogLine OnLogLine;
		public event DlgOnModuleHang OnModuleHang;
		public event DlgOnModuleCrashed OnModuleCrashed;
		public event DlgOnModuleQuit OnModuleQuit;
		
		private readonly NetlibClient _listener = new NetlibClient("Logger");
		private readonly object _lock = new object();
		/// <summary>
		/// Keyed by client endpoint; Item1 is when the last ping was sent (or when the client first
		/// appeared), and Item2 is the process id from its first pong, 0 until then.
		/// </summary>
		private readonly Dictionary<string, Tuple<DateTime, int>> _knownClients = new Dictionary<string, Tuple<DateTime, int>>();
		/// <summary>
		/// Key is the client endpoint; value is when it last answered a ping (or first appeared).
		/// </summary>
		private readonly Dictionary<string, DateTime> _lastAnswer = new Dictionary<string, DateTime>();
		
		public LogListener(string listenEndPoint) : base()
		{
			_listener.LocalEndPoint = listenEndPoint;
			_listener.AddHandler(typeof(LogChunk), this);
			_listener.AddHandler(typeof(LogPing), this);
			
			Start();
		}

		public void BroadcastShutdown()
		{
			var logMessage = new LogPing { Message = "shutdown" };

			lock (_lock)
			{
				foreach (string client in _knownClients.Keys)
				{
					NetlibException.ExecuteNoException(() =>
					{
						_listener.SendTo(client, logMessage);
					});
				}
			}
			
			Thread.Sleep(500);
		}
		
		public void SendProcessShutdownMessage(int processId)
		{
			NetlibException.ExecuteNoException(() =>
			{
				lock (_lock)
				{
					foreach (var item in _knownClients)
					{
						// A client whose first pong has not arrived still holds id 0, so it
						// matches only a request for process id 0.
						if (item.Value.Item2 != processId) continue;

						var logMessage = new LogPing { Message = "shutdown" };
						_listener.SendTo(item.Key, logMessage);
					}
				}
			});
		}
		
		public void OnIncome(NetlibClient sender, string sourceEndPoint, object logObject)
		{
			lock (_lock)
			{
				// Any message, not only a pong, registers a new sender; both timestamps start now,
				// so its first ping goes out about 1000 ms later.
				if (!_knownClients.ContainsKey(sourceEndPoint))
				{
					_knownClients.Add(sourceEndPoint, new Tuple<DateTime, int>(DateTime.Now, 0));
					_lastAnswer[sourceEndPoint] = DateTime.Now;
				}
			}
			
			if (logObject is LogChunk)
			{
				var logChunk = (LogChunk)logObject;
				OnLogLine?.Invoke(logChunk.Message);
				
				// Also writes the line to this process's log, using the sender's type and method
				// name as the prefix.
				logChunk.Message._LogRaw(logChunk.MethodType, logChunk.MethodName);
				return;
			}

			if (logObject is LogPing)
			{
				var logPing = (LogPing)logObject;
				var processId = logPing.ProcessId;
				
				lock (_lock)
				{
					switch (logPing.Message)
					{
						case "pong":
							_lastAnswer[sourceEndPoint] = DateTime.Now;
							// Only the first pong records the process id.
							if (_knownClients.ContainsKey(sourceEndPoint) && _knownClients[sourceEndPoint].Item2 == 0) 
								_knownClients[sourceEndPoint] = new Tuple<DateTime, int>(DateTime.Now, processId);
							break;
						case "quit":
							// Removing the client from both dictionaries keeps the Go loop from
							// later reporting it as hung or crashed.
							_knownClients.Remove(sourceEndPoint);
							_lastAnswer.Remove(sourceEndPoint);
							$"Process {processId} was shutted down ........................"._LogRaw();
							
							OnModuleQuit?.Invoke(processId);
							break;
					}
				}
			}
		}
		
		private void SendPing(string targetEndPoint)
		{
			try
			{
				var logPing = new LogPing { Message = "ping", ProcessId = 0 };
				_listener.SendTo(targetEndPoint, logPing);
			}
			catch (NetlibException e)
			{
				System.Console.WriteLine(@"[                       ] - NetlibException: {0}", e.Message);
			}
			catch (SocketException e)
			{
				System.Console.WriteLine(@"[                       ] - SocketException: {0}", e.Message);
			}
		}
		
		protected override void Go()
		{
			while (!IsTerminated)
			{
				string firstKeyByTime = "";
				lock (_lock)
				{
					// Only the first due client is taken, and its Item1 is reset before the lock
					// is released, so the next pass picks a different one; for example, three
					// clients due at once are pinged on three passes about 10 ms apart.
					foreach (KeyValuePair<string, Tuple<DateTime, int>> knownClient in _knownClients.Where(knownClient => DateTime.Now - knownClient.Value.Item1 >= TimeSpan.FromMilliseconds(LogListener.PingEveryMs)))
					{
						firstKeyByTime = knownClient.Key;
						_knownClients[firstKeyByTime] = new Tuple<DateTime, int>(DateTime.Now, _knownClients[firstKeyByTime].Item2);
						break;
					}					
				}


				if (firstKeyByTime != "")
				{
					// The send runs outside the lock, so OnIncome is not held up while it runs.
					SendPing(firstKeyByTime);
				}

				var removeKeys = new List<string>();
				
				lock (_lock)
				{
					foreach (var clientKey in _knownClients.Keys)
					{
						var value = _knownClients[clientKey];
						
						// A client that has not answered for 5000 ms is dropped; one that never sent
						// a pong (id 0) goes silently.
						if (DateTime.Now - _lastAnswer[clientKey] <= TimeSpan.FromMilliseconds(LogListener.InstanceDeadAfterMs))
							continue;

						// Keys are collected and removed after the loop, because the dictionary
						// cannot change while its Keys are being enumerated.
						removeKeys.Add(clientKey);
						var localProcessId = value.Item2;
						
						if (localProcessId != 0)
						{
							try
							{
								// GetProcessById throws ArgumentException when no process has that
								// id, which is what separates a crash from a hang.
								Process.GetProcessById(value.Item2);
								
								$"Process {localProcessId} is not responding ........................"._LogRaw();
								OnModuleHang?.Invoke(localProcessId);
							}
							catch (ArgumentException)
							{
								$"Process {localProcessId} was terminated by unusual way ........................"._LogRaw();
								OnModuleCrashed?.Invoke(localProcessId);
							}
						}
					}

					foreach (var key in removeKeys)
					{
						_knownClients.Remove(key);
						_lastAnswer.Remove(key);
					}
				}
				
				// This pause sets the pass rate, and with it how fast pings to due clients go out.
				Thread.Sleep(10);
			}
		}
	}
}
