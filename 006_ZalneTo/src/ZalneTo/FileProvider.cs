/*
 * Reads a local file as the byte source, opened read-only while letting other handles read and
 * write it. Feed keeps reading until the requested count arrives, the stream stops being readable
 * or the terminate event is set, and adds the elapsed milliseconds to a running total. Open
 * restarts the uptime clock, so GetUptimeMs counts from the latest Open.
 */
using System;
using System.IO;
using System.Threading;

namespace ZalneTo
{
    class FileProvider : BaseProvider
    {
        private readonly Timestamps _hrTimer;
        private Stream _stream;
        private ulong _startupTime;
        private ulong _readTimeConsumedMs;

        public FileProvider(String uri, EventWaitHandle terminateEvent)
                : base(uri, terminateEvent)
        {
            _hrTimer = Timestamps.Instance();
            _startupTime = _hrTimer.GetMillisecondsUint();
            _readTimeConsumedMs = 0;
        }

        public override void Dispose()
        {
            LogSender._Log(String.Format("I FILE2902 CFILEProvider.~dtor() called for instance {0}", GetHashCode()));

            Close();
        }

        public override void Open(double tsFrom)
        {
            _stream = File.Open(Uri, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            _startupTime = _hrTimer.GetMillisecondsUint();
        }

        public override void Close()
        {
            if (_stream != null)
                _stream.Close();
        }

        public override bool IsValid()
        {
            // A closed stream reports CanRead false, and WaitOne(0) tests the terminate event
            // without blocking.
            return _stream != null && _stream.CanRead && !TerminateEvent.WaitOne(0);
        }

        public int Feed(byte[] buff, int size)
        {
            int fail_cnt = 0;
            int readd = 0;
            UInt64 pt1 = _hrTimer.GetMillisecondsUint();
            while (readd < size && this.IsValid())
            {
                IAsyncResult ar = _stream.BeginRead(buff, readd, size - readd, null, null);
                // Returns when the read completes or termination is signalled, though EndRead
                // still waits for the read itself.
                WaitHandle.WaitAny(new []{ar.AsyncWaitHandle, TerminateEvent});
                int red = _stream.EndRead(ar);
                readd += red;

                if (red == 0)
                {
                    // Zero-byte reads are counted over the whole call and never reset by
                    // successful ones; the 400th, after roughly four seconds of 10 ms sleeps,
                    // throws.
                    fail_cnt++;
                    Thread.Sleep(10);
                }

                if (fail_cnt >= 400)
                    throw new CoreException("E HTTP0103 Unable to feed data from stream - can't read");
            }

            // Any loop exit with the source invalid throws here, even after a full buffer, so a
            // normal return always carries exactly the requested count.
            if (!IsValid())
                throw new CoreException("E HTTP0101 Unable to feed data from invalid stream");

            UInt64 pt2 = _hrTimer.GetMillisecondsUint();

            _readTimeConsumedMs += (pt2 - pt1);

            return readd;
        }

        /// <summary>
        /// Feeds the demuxer with data by reading the source.
        /// Handles disorders in source by attempting to bypass them.
        /// Sometimes streams goes bad and just hangs for a moment
        /// Sometimes it returns HTTP error codes
        /// All inconsistencies are resolved here
        /// If attempts to fix the stream are failed it returns a stream termination code
        /// </summary>
        public override int Feed(byte[] buff)
        {
            return Feed(buff, buff.Length);
        }

        public override object Clone()
        {
            // Only the URI carries over; the clone has no terminate event until SetTerminateEvent
            // gives it one, and its uptime starts now.
            return new FileProvider(Uri, null);
        }

        public override ulong GetTimeConsumedMs()
        {
            return _readTimeConsumedMs;
        }

        public override ulong GetUptimeMs()
        {
            return _hrTimer.GetMillisecondsUint() - _startupTime;
        }
    }
}
