/*
 * Defines the API's exception type and a helper that runs an action and discards any exception it
 * throws.
 */
using System;

namespace ZalneTo
{
    // Base exception of the API
    class CoreException : Exception
    {
        public CoreException(){ }
        public CoreException(string message) : base(message) {}

        public static void ExecuteNoExceptions(Action a)
        {
            try
            {
                a.Invoke();
            }
            catch (Exception)
            {
            }
        }
    }
}
