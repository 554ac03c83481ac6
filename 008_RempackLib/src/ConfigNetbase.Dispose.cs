using System;

namespace RempackLib {
	internal partial class ConfigNetbase {
		/// <summary>
		/// Stops the master-time exchange and closes the connection; the next Instance(endPoint)
		/// builds a new client.
		/// </summary>
		public void Dispose () {
			lock ( Lock ) {
				_masterTimeCorrector.Dispose ();
				_cfgClient.Dispose ();
				_resultReceivedEvent.Close ();
				if ( _instance == this ) {
					_instance = null;
				}
			}
		}
	}
}
