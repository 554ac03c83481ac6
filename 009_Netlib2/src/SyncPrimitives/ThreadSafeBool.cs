/*
 * Stores the flag as a long 0 or 1 so Interlocked can swap and read it atomically. Only Set
 * invokes ThreadSafeItemChanged, even when the flag is already true; Reset and Value = false
 * change it without notifying.
 */
using System.Threading;

namespace Netlib2.SyncPrimitives
{
    public class ThreadSafeBool : ThreadSafeBase
    {
        private  long _value;

        public ThreadSafeBool(bool initialState = false) { _value = initialState? 1:0; }

        public bool Value { get { return IsTrue; } set { if (value) Set(); else Reset(); } }

        public void Set() { Interlocked.Exchange(ref _value, 1); ThreadSafeItemChanged?.Invoke(this); }

        public void Reset() { Interlocked.Exchange(ref _value, 0); }

        public bool IsTrue => Interlocked.Read(ref _value) == 0 ? false : true;

        public bool IsFalse => !IsTrue;
    }
}
