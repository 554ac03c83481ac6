/*
 * Exception the config and logger clients throw for their own errors.
 */
using System;

namespace RempackLib {
	internal class RempackException : Exception {
		public RempackException () { }
		public RempackException ( string message ) : base ( message ) { }
	}
}
