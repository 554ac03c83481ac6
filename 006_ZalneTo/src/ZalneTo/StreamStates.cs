namespace ZalneTo
{
	public enum StreamStates
	{
		None,		// constructed, but not inited
		Idle,		// inited, but not connected
		Connecting, // connection in progress
		Capturing,  // receiving data
		/// <summary>
		/// This file defines no transition into Halted.
		/// </summary>
		Halted,
		Reconnecting,
	}
}
