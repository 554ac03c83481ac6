using System;

namespace Netlib2
{
    /// <summary>
    /// Error raised by Netlib2 itself.
    /// </summary>
    public class NetlibException : Exception
    {
        public NetlibException(string message) : base(message)
        {
        }

        /// <summary>
        /// Runs the action and swallows any exception it throws.
        /// </summary>
        public static void ExecuteNoException(Action action)
        {
            try
            {
                action();
            }
            catch (Exception)
            {
            }
        }
    }
}
