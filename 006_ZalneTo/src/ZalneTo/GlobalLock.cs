/*
 * Holds one process-wide object for code to lock on.
 */
namespace ZalneTo
{
    static class GlobalLock
    {
        public static readonly object LockObject = new object();
    }
}
