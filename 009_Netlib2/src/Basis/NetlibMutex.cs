/*
 * Wraps a System.Threading.Mutex with optional diagnostics that the static flags control. When
 * IsLogged is set, WaitOne records the calling method in _lockPlaces and waits at most
 * MutexLoggingThresholdMs, throwing on timeout; ReleaseMutex removes the newest record after
 * releasing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Netlib2.Basis
{
    public class NetlibMutex
    {
        public static bool IsLogged = false;
        public static bool IsUnlockForNonLockedDisabled = false;
        public static int MutexLoggingThresholdMs = 10000;

        private readonly Mutex _lock = new Mutex();
        private readonly object _intLock = new object();
        private readonly List<string> _lockPlaces = new List<string>();

        public bool WaitOne()
        {
            if (!IsLogged)
            {
                return _lock.WaitOne();
            }
            // Frame 1 is the method that called WaitOne, which gives names of the form
            // Type::Method.
            MethodBase method = new StackTrace().GetFrame(1).GetMethod();
            string sourceName = method.DeclaringType + "::" + method.Name;
            bool value = _lock.WaitOne(MutexLoggingThresholdMs);
            lock (_intLock)
            {
                if (!value)
                {
                    // The message lists every place still recorded, one per line; because the list
                    // is shared, this includes acquisitions made by other threads.
                    throw new NetlibException(string.Format("A MTX1001 Attempting to lock mutex in {0} previously locked in {1}", sourceName, _lockPlaces.Aggregate("", (current, lockPlace) => current + (lockPlace + "\n"))));
                }
                _lockPlaces.Add(sourceName);
            }
            return true;
        }

        public void ReleaseMutex()
        {
            try
            {
                if (IsLogged)
                {
                    lock (_intLock)
                    {
                        // When no acquisitions are recorded and IsUnlockForNonLockedDisabled is
                        // set, this throws before the mutex is touched.
                        if (_lockPlaces.Count == 0 && IsUnlockForNonLockedDisabled)
                        {
                            MethodBase method = new StackTrace().GetFrame(1).GetMethod();
                            string sourceName = method.DeclaringType + "::" + method.Name;
                            throw new NetlibException(string.Format("W MTX1002 Unable to unlock non-locked mutex in: {0}", sourceName));
                        }
                    }
                }
                // Mutex.ReleaseMutex throws ApplicationException when the calling thread does not
                // own the mutex; the catch below discards it, and in that case no record is
                // removed.
                _lock.ReleaseMutex();
                if (IsLogged)
                {
                    lock (_intLock)
                    {
                        if (_lockPlaces.Count > 0)
                        {
                            _lockPlaces.RemoveAt(_lockPlaces.Count - 1);
                        }
                    }
                }
            }
            catch (ApplicationException)
            {
            }
        }
    }
}
