/*
 * Static switches and limits read by the logger: whether and where to log, the rotation size and
 * count, the writer thread's pacing, and the timer and line-count flush thresholds.
 */
namespace LoggerLib
{
	public static class LoggerSettings
	{
		// common
		public static bool IsLoggingEnabled { get; set; } = true;
		public static bool IsDebugLogEnabled { get; set; } = false;
		
		// output settings
		public static bool IsOutputToConsole { get; set; } = false;
		public static int RotateLogAfterSizeBytes { get; set; } = 1048576;
		public static int MaxRotatedLogsCount { get; set; } = 1;

		// performace/reliability balance
		public static int LogWriterSleepsEveryIteration { get; set; } = 50;
		
		public static int MillisecondsBeforeFlush = 5000;
		public static int LinesBeforeFlush = 100;
	}
}
