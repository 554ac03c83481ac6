/*
 * Sets the given ThreadSafeBool on construction and resets it on Dispose, so a using block marks
 * its scope as active.
 */
using System;

namespace Netlib2.SyncPrimitives
{
    public class ThreadSafeMonitor: IDisposable
    {
        private readonly ThreadSafeBool _monitorVariable;

        public ThreadSafeMonitor(ThreadSafeBool monitorVariable, bool invert = false)
        {
            _monitorVariable = monitorVariable;
            monitorVariable.Set();
        }

        public void Dispose()
        {
            _monitorVariable.Reset();
        }
    }
}
