using System;

namespace RempackLib {
	/// <summary>
	/// Logger message structure
	/// </summary>
	[Serializable]
	public class LogChunk {
		// using default values to avoid exception while serializing
		public string MethodType = "";
		/// <summary>
		/// Fields start as empty strings so that serialization never meets null.
		/// </summary>
		public string MethodName = "";
		public string Message = "";
	}
}
