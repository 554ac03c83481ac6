/*
 * Keeps a double's 64-bit pattern in a long so that Interlocked.Read and Exchange make each access
 * atomic, including on 32-bit runtimes. BitConverter carries the bits over exactly in both
 * directions, and every write through Value notifies listeners.
 */
using System;
using System.Threading;

namespace Netlib2.SyncPrimitives
{
    public class ThreadSafeDouble : ThreadSafeBase
    {
        private long _value;

        public ThreadSafeDouble(double initialValue = 0.0)
        {
            Value = initialValue;
        }

        public double Value
        {
            get
            {
                return BitConverter.ToDouble(
                    BitConverter.GetBytes(
                            Interlocked.Read(ref _value)), 0);
            }
            set
            {
                long val = BitConverter.ToInt64(BitConverter.GetBytes(value), 0);
                Interlocked.Exchange(ref _value, val);
                ThreadSafeItemChanged?.Invoke(this);
            }
        }
    }
}
