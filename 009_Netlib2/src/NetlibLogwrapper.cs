using System;

namespace Netlib2
{
    /// <summary>
    /// Console log for Netlib2's users that sit below LoggerLib.
    /// </summary>
    public static class NetlibLogwrapper
    {
        public static void Log(string format, params object[] args)
        {
            Console.WriteLine(@"[                       ] - " + format, args);
        }
    }
}
