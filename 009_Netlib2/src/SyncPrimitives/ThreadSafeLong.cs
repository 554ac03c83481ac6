/*
 * Long wrapper that uses Interlocked.Read and Exchange so 64-bit accesses stay atomic on 32-bit
 * runtimes; every write through Value, but not the constructor, notifies listeners.
 */
using System.Threading;

namespace Netlib2.SyncPrimitives
{
    public class ThreadSafeLong : ThreadSafeBase
    {
        private long _value;

        public ThreadSafeLong(long initialValue = 0)
        {
            _value = initialValue;
        }

        public long Value
        {
            get
            {
                return Interlocked.Read(ref _value);
            }
            set
            {
                Interlocked.Exchange(ref _value, value);
                ThreadSafeItemChanged?.Invoke(this);
            }
        }
    }
}
