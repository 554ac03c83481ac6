/*
 * Result codes from consumer pushes, plus a secure-connection callback type.
 */
namespace ZalneTo
{
	public enum PushResult
	{
		Ok,
		Retry,
		Shutdown
	}

    public delegate void SecureConnectionResultsCallback(object sender, SecureConnectionResults args);
}
