/*
 * Sends log messages from this process to a log server on a background thread and answers its
 * pings. Log only appends to a capped in-memory queue. The thread started by the constructor
 * drains the queue every 50 ms, sends a pong whenever OnIncome has flagged a ping, and waits a
 * second after an unexpected exception. One instance is shared per process through Instance, and
 * Dispose flushes what is left before signing off.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using Netlib2;
using Netlib2.Basis;
using Netlib2.Interfaces;

namespace RempackLib {
	public class LoggerNetbase : NetlibThread, INetlibHandler, IDisposable {
		private const int ExceptionTickMs = 1000;
		private const int SendTickMs = 50;
		private const int MaxLogCacheItems = 500;

		private static readonly object Lock = new object ();
		private static LoggerNetbase _instance;
		private static string _logEndPoint = "";
		private readonly NetlibClient _logClient = new NetlibClient ( "LoggerClient" );
		private readonly NetlibMutex _lockCache = new NetlibMutex ();
		private readonly List<LogChunk> _logCache = new List<LogChunk> ();
		private readonly Int32 _processId;
		/// <summary>
		/// Auto-reset, so several pings arriving within one tick get a single pong.
		/// </summary>
		private readonly EventWaitHandle _pongRequested = new EventWaitHandle ( false, EventResetMode.AutoReset );
		private readonly object _pongLock = new object ();
		/// <summary>
		/// Starts at construction time, so it reads as recent even before any ping arrives.
		/// </summary>
		private DateTime _lastPongTimestamp = DateTime.Now;

		public DateTime LastPongTimestamp {
			get {
				lock ( _pongLock ) {
					return _lastPongTimestamp;
				}
			}
			set {
				lock ( _pongLock ) {
					_lastPongTimestamp = value;
				}
			}
		}

		public static LoggerNetbase Instance ( string logEndPoint ) {
			_logEndPoint = logEndPoint;
			return Instance ();
		}

		public static LoggerNetbase Instance () {
			if ( _instance == null ) {
				lock ( Lock ) {
					if ( _instance == null ) {
						if ( _logEndPoint == "" ) {
							throw new RempackException ( "E RPLW0001 Error: LoggerNetbase.Instance(IPEndPoint) must be called " +
							                             "first, to set log IP endpoint" );
						}
						var singleton = new LoggerNetbase ();
						Thread.MemoryBarrier ();
						_instance = singleton;
					}
				}
			}
			return _instance;
		}

		public LoggerNetbase () {
			_processId = Process.GetCurrentProcess ().Id;
			_logClient.AddHandler ( typeof (LogPing), this );
			Start ();
		}

		public new void Dispose () {
			base.Dispose ();
			// The chunks still cached and then the quit notice are sent after the thread has stopped.
			try {
				_lockCache.WaitOne ();
				_logCache.ForEach ( chunk => NetlibException.ExecuteNoException ( () => _logClient.Send ( chunk ) ) );
				_logCache.Clear ();
			}
			finally {
				_lockCache.ReleaseMutex ();
			}
			SendQuitMessage ();
			// As with ConfigNetbase, the next Instance(endPoint) builds a new client.
			_logClient.Dispose ();
			lock ( Lock ) {
				if ( _instance == this ) {
					_instance = null;
				}
			}
		}

		private void SendQuitMessage () {
			var message = new LogPing { ProcessId = _processId, Message = "quit" };
			_logClient.Send ( message );
		}

		public void OnIncome ( NetlibClient client, string sourceEndPoint, object message ) {
			var logMessage = (LogPing)message;
			// A shutdown message only runs the handler, if one is set, and does not count as
			// contact from the server.
			if ( logMessage.Message == "shutdown" ) {
				if ( OnShutdownSignal != null ) {
					OnShutdownSignal();
				}
				return;
			}
			// Any other message refreshes the timestamp and requests a pong, even when it is
			// malformed and logged as such.
			LastPongTimestamp = DateTime.Now;
			_pongRequested.Set ();
			if ( logMessage.Message != "ping" ) {
				Log ( "E LOGNB0001 Malformed log ping message from central unit", "LoggerNetbase", "OnIncome" );
			}
		}

		protected override void Go () {
			// The remote endpoint is set here, on the thread, from the static value that
			// Instance(endPoint) stored.
			_logClient.RemoteEndPoint = _logEndPoint;
			while ( !IsTerminated ) {
				try {
					if ( _pongRequested.WaitOne ( 0 ) ) {
						try {
							_logClient.Send ( new LogPing { ProcessId = _processId, Message = "pong" } );
						}
						catch ( NetlibException e ) {
							Console.WriteLine ( @"[                       ] - W LOGNB3001 NetlibException: {0}", e.Message );
						}
						catch ( SocketException e ) {
							Console.WriteLine ( @"[                       ] - W LOGNB3003 SocketException: {0}", e.Message );
						}
					}
					LogChunk message;
					do {
						message = null;
						try {
							_lockCache.WaitOne ();
							if ( _logCache.Count > 0 ) {
								// Takes one chunk at a time under the lock and sends outside it,
								// so Log callers do not wait on the network; a chunk whose send
								// fails is already removed and is lost.
								message = _logCache [ 0 ];
								_logCache.RemoveAt ( 0 );
							}
						}
						finally {
							_lockCache.ReleaseMutex ();
						}
						if ( message != null ) {
							NetlibException.ExecuteNoException ( () => _logClient.Send ( message ) );
						}
					} while ( message != null );
					Thread.Sleep ( SendTickMs );
				}
				catch ( Exception ) {
					Thread.Sleep ( ExceptionTickMs );
				}
			}
		}

		public void Log ( String message, string methodType, string methodName ) {
			try {
				_lockCache.WaitOne ();
				// At 500 queued chunks, further messages are dropped without error until the
				// thread catches up.
				if ( _logCache.Count < MaxLogCacheItems ) {
					var logChunk = new LogChunk { Message = message, MethodName = methodName, MethodType = methodType };
					_logCache.Add ( logChunk );
				}
			}
			finally {
				_lockCache.ReleaseMutex ();
			}
		}

		public delegate void DlgOnShutdownSignal ();

		public DlgOnShutdownSignal OnShutdownSignal;
	}
}
