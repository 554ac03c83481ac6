using System;

namespace RempackLib {
	/// <summary>
	///   Config chunk containing configuration value to be shared among diffirent program parts (modules)
	/// </summary>
	[Serializable]
	public class ConfigChunk {
		/// <summary>
		/// Server replies reuse the request's action; reads are checked for Read.
		/// </summary>
		public enum ActionType {
			Read = 0,
			Write
		}

		/// <summary>
		/// When set, the server rejected the request and ErrorMessage explains why.
		/// </summary>
		public Boolean ErrorState;
		public string ErrorMessage;
		public ActionType Action;
		public string Pathname;
		public Object Value;
		public Object DefaultValue;
		/// <summary>
		/// Set by the module for each request; the server's reply carries it back.
		/// </summary>
		public Int32 RequestId;
	}
}
