/*
 * Gives a module a command line front end and, unless it runs standalone, connects the module to a
 * central unit. Callers add their own CmdOptionDesc entries to CommandLineOptions before calling
 * Parse. A successful Parse then starts the logger and config clients at the host address, and
 * Dispose releases them only if that happened.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace RempackLib {
	public class CmdModuleBase : IDisposable {
		private readonly CmdParser _cmdParser = new CmdParser ();
		private readonly bool _standaloneApp;
		private IPAddress _hostIpAddress = IPAddress.Loopback;
		private bool _wasInitialized;
		public readonly List<CmdOptionDesc> CommandLineOptions = new List<CmdOptionDesc> ();

		public CmdModuleBase ( bool standaloneApp = false ) {
			_standaloneApp = standaloneApp;
			if ( !standaloneApp ) {
				CommandLineOptions.Add ( new CmdOptionDesc {
					                                           Name = "host",
					                                           Description = "Central unit IP address",
					                                           Parameters
						                                           =
						                                           new[] {
							                                                 Tuple.Create ( "ip", "IPv4 or IPv6 address" )
						                                                 },
					                                           HandleDelegate = HostOption,
					                                           Required =
						                                           false
				                                           } );
			}
		}

		public void Dispose () {
			if ( _wasInitialized ) {
				ReleaseClients ();
			}
		}

		public bool Parse ( string[] args ) {
			// The parser gets an array copy of the list, so options added after this call are not
			// seen.
			_cmdParser.Assign ( CommandLineOptions.ToArray () );
			bool success = _cmdParser.Parse ( args );
			if ( success && !_standaloneApp ) {
				InitClients ();
			}
			return success;
		}

		private void InitClients () {
			Console.WriteLine ( @"Initializing module basic clients..." );
			_wasInitialized = true;
			LoggerWrap.Instance ( _hostIpAddress + ":1001" );
			ConfigWrap.Instance ( _hostIpAddress + ":1002" );
			Console.WriteLine ( @"Basic module clients was successfully initialized..." );
			// The key has no leading slash, so ConfigWrap files it under this process and the
			// calling type; when set to yes, startup blocks here until master time is valid.
			if ( ConfigWrap.CfgGet ( "wait_master_sync_on_startup", "no" ) == "yes" ) {
				"Waiting for master time sync...".Log ();
				ConfigWrap.WaitForMasterTimeSynced ();
				"Master time successfully synced...".Log ();
			}
		}

		private void ReleaseClients () {
			ConfigWrap.Dispose ();
			LoggerWrap.Dispose ();
		}

		private bool HostOption ( string option, string[] parameters ) {
			try {
				// The option is declared with one parameter, so the parser has already checked
				// that parameters[0] exists; an unparsable address returns false and the parser
				// reports the option as failed.
				_hostIpAddress = IPAddress.Parse ( parameters [ 0 ] );
				Console.WriteLine ( @"Handle host option with IP: {0}", _hostIpAddress );
			}
			catch ( Exception ) {
				return false;
			}
			return true;
		}
	}
}
