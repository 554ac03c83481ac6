/*
 * Log file kinds; All means every file when flushing.
 */
namespace LoggerLib
{
	internal enum LogTypes
	{
		All = 0,
		Debug,
		Common,
	}
}
