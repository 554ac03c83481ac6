using System;

namespace RempackLib {
	/// <summary>
	/// Logger ping structure
	/// </summary>
	[Serializable]
	public class LogPing {
		public Int32 ProcessId;
		/// <summary>
		/// Also carries "pong", "quit" and "shutdown" control messages.
		/// </summary>
		public String Message = "Ping";
	}
}
