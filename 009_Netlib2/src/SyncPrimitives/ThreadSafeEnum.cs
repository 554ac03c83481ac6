/*
 * Guards a boxed Enum value of any enum type with a private lock. The setter invokes
 * ThreadSafeItemChanged only after leaving the lock, so handlers run without that lock held.
 */
using System;


namespace Netlib2.SyncPrimitives
{
    public class ThreadSafeEnum : ThreadSafeBase
    {
        private readonly object _lockObject;
        private Enum _value;

        public ThreadSafeEnum(Enum initialValue)
        {
            _value = initialValue;
            _lockObject = new object();
        }

        public Enum Value
        {
            get
            {
                lock (_lockObject)
                {
                    return _value;
                }
            }
            set
            {
                lock (_lockObject)
                {
                    _value = value;
                }
                ThreadSafeItemChanged?.Invoke(this);
            }
        }
    }
}
