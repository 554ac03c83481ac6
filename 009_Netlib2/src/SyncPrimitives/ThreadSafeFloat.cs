/*
 * Float wrapper whose setter uses Interlocked.Exchange and then notifies listeners.
 */
using System.Threading;

namespace Netlib2.SyncPrimitives
{
    public class ThreadSafeFloat : ThreadSafeBase
    {
        private float _value;

        public ThreadSafeFloat(float initialValue = 0.0f)
        {
            _value = initialValue;
        }

        public float Value
        {
            get
            {
                // CompareExchange with equal comparand and replacement is an atomic read; it
                // writes 0 back only when the value is already 0.
                var result = Interlocked.CompareExchange(ref _value, 0.0f, 0.0f);
                return result;
            }
            set
            {
                Interlocked.Exchange(ref _value, value);
                ThreadSafeItemChanged?.Invoke(this);
            }
        }
    }
}
