/*
 * One queued log line and the log kind whose file receives it.
 */
namespace LoggerLib
{
	class LoggerMessage
	{
		public LogTypes MessageType;

		public string Message;
	}
}
