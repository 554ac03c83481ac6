/*
 * A provider that supplies nothing: opening, closing and disposing do nothing, it always reports
 * itself valid, every feed yields zero bytes and both time counters stay at zero.
 */
using System;
using System.Threading;

namespace ZalneTo
{
    class DummyProvider : BaseProvider
    {
        public DummyProvider(String uri, EventWaitHandle terminateEvent)
                : base(uri, terminateEvent)
        {
        }

        public override void Dispose()
        {
        }

        public override void Open(double tsFrom)
        {
        }

        public override void Close()
        {
        }

        public override bool IsValid()
        {
            // Null newer cause a termination
            return true;
        }

        public override object Clone()
        {
            // The clone keeps the same URI and terminate event.
            return new DummyProvider(Uri, TerminateEvent);
        }

        public override ulong GetTimeConsumedMs()
        {
            return 0;
        }

        public override ulong GetUptimeMs()
        {
            return 0;
        }

        public override int Feed(byte[] buff)
        {
            // Zero bytes written; the buffer is left untouched.
            return 0;
        }
    }
}
