/*
 * Chosen from the start timestamp: negative means live, otherwise archive.
 */
namespace ZalneTo
{
	public enum PlaybackSource
	{
		Archive,
		Live
	}
}
