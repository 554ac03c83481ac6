/*
 * Runs a request-reply client to a configuration server, with one process-wide instance built on
 * the first use of Instance. SetCfg and GetCfg each hold a mutex, send one numbered ConfigChunk
 * and block until OnIncome, on the network side, stores the matching reply and signals the event,
 * or until 15 seconds pass. The same client also feeds a master time corrector, whose result is
 * the static MasterTime.
 */
using System;
using System.Net;
using System.Threading;
using Netlib2;
using Netlib2.Basis;
using Netlib2.Interfaces;
using Netlib2.Timestamps;

namespace RempackLib {
	internal partial class ConfigNetbase : IDisposable, INetlibHandler {
		private const Int32 ResultReceiveTimeout = 15000;

		private static readonly object Lock = new object ();
		private static ConfigNetbase _instance;
		private static string _cfgEndPoint = "";

		public static ConfigNetbase Instance ( string cfgEndPoint ) {
			// The endpoint is stored even when the instance already exists, but only a new
			// construction reads it.
			_cfgEndPoint = cfgEndPoint;
			return Instance ();
		}

		public static ConfigNetbase Instance () {
			if ( _instance == null ) {
				lock ( Lock ) {
					if ( _instance == null ) {
						if ( _cfgEndPoint == "" ) {
							throw new RempackException ( "E RPCW0001 Error: ConfigNetbase.Instance(IPEndPoint) must be called " +
							                             "first, to set log IP endpoint" );
						}
						var singleton = new ConfigNetbase ();
						// The barrier keeps the reference from being published before the
						// constructor's writes, for threads that pass the outer null test without
						// the lock.
						Thread.MemoryBarrier ();
						_instance = singleton;
					}
				}
			}
			return _instance;
		}

		private readonly NetlibMutex _ifaceLock = new NetlibMutex ();
		private readonly NetlibClient _cfgClient = new NetlibClient ( "ConfigClient" );
		private readonly EventWaitHandle _resultReceivedEvent = new EventWaitHandle ( false, EventResetMode.ManualReset );
		private readonly NetlibMasterTimeCorrectionClient _masterTimeCorrector;
		private ConfigChunk _resultChunk;
		private Int32 _requestId;
		public static readonly NetlibMasterTime MasterTime = new NetlibMasterTime ();

		public ConfigNetbase () {
			_masterTimeCorrector = new NetlibMasterTimeCorrectionClient ( _cfgClient, MasterTime );
			_cfgClient.AddHandler ( typeof (ConfigChunk), this );
			_cfgClient.RemoteEndPoint = _cfgEndPoint;
			_cfgClient.LocalEndPoint = _cfgEndPoint + "1";
		}

		public void SetCfg ( string pathname, Object value ) {
			try {
				_ifaceLock.WaitOne ();
				// The id increments under the mutex, so the first request carries 1 and each later
				// one a higher value.
				var message = new ConfigChunk {
					                              Action = ConfigChunk.ActionType.Write,
					                              Pathname = pathname,
					                              Value = value,
					                              ErrorState = false,
					                              RequestId = ++_requestId
				                              };
				// Reset before sending, so a signal left from an earlier reply cannot end this
				// wait at once.
				_resultReceivedEvent.Reset ();
				_cfgClient.Send ( message );
				// A reply that arrives after the timeout carries an older request id and is
				// dropped by OnIncome.
				if ( !_resultReceivedEvent.WaitOne ( ResultReceiveTimeout ) ) {
					throw new RempackException ( "E RPCW0019 Timeout while wating get result reply from " +
					                             "configuration server" );
				}
				if ( _resultChunk.ErrorState ) {
					throw new RempackException ( _resultChunk.ErrorMessage );
				}
			}
			finally {
				_ifaceLock.ReleaseMutex ();
			}
		}

		public Object GetCfg ( string pathname, Object defValue ) {
			try {
				_ifaceLock.WaitOne ();
				var message = new ConfigChunk {
					                              Action = ConfigChunk.ActionType.Read,
					                              Pathname = pathname,
					                              DefaultValue = defValue,
					                              ErrorState = false,
					                              RequestId = ++_requestId
				                              };
				_resultReceivedEvent.Reset ();
				_cfgClient.Send ( message );
				if ( !_resultReceivedEvent.WaitOne ( ResultReceiveTimeout ) ) {
					throw new RempackException ( "E RPCW0011 Timeout while wating get result reply from configuration " +
					                             "server" );
				}
				if ( _resultChunk.ErrorState ) {
					throw new RempackException ( _resultChunk.ErrorMessage );
				}
				// Beyond the error flag, a read must come back as a read reply before its value is
				// returned.
				if ( _resultChunk.Action != ConfigChunk.ActionType.Read ) {
					throw new RempackException ( "E RPCW0013 Invalid configuration data received from server" );
				}
				return _resultChunk.Value;
			}
			finally {
				_ifaceLock.ReleaseMutex ();
			}
		}

		/// <summary>
		/// Only the reply to the pending request is taken; a late one to an earlier request is dropped.
		/// </summary>
		public void OnIncome ( NetlibClient sender, string sourceEndPoint, Object data ) {
			var chunk = (ConfigChunk)data;
			if ( chunk.RequestId != _requestId ) {
				return;
			}
			// The chunk is stored before the event is set, so the waiting caller reads this reply
			// once its wait returns.
			_resultChunk = chunk;
			_resultReceivedEvent.Set ();
		}
	}
}
