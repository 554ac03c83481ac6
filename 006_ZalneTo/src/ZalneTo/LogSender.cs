/*
 * Formats a log line, puts the managed thread id in front as "[id] - ", and passes it to the
 * OnLogLine subscribers; with no subscriber, the message is not even formatted.
 */
using System.Globalization;
using System.Threading;

namespace ZalneTo
{
    public static class LogSender
    {
        public delegate void DlgLogline(object sender, string message);

        public static event DlgLogline OnLogLine;

        public static void _Log(this string format, params object[] args)
        {
            var tId = Thread.CurrentThread.ManagedThreadId;
            var tidStr = "[" + tId.ToString(CultureInfo.InvariantCulture) + "] - ";
            OnLogLine?.Invoke(null, tidStr + string.Format(format, args));
        }
    }
}
