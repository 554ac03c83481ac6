/*
 * Base of the ThreadSafe wrappers; it holds the delegate they invoke after a change.
 */
namespace Netlib2.SyncPrimitives
{
    public class ThreadSafeBase
    {
        public delegate void DlgThreadSafeItemChanged(ThreadSafeBase sender);

        public DlgThreadSafeItemChanged ThreadSafeItemChanged = null;
    }
}
