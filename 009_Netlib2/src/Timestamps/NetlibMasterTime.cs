using System;
using System.Diagnostics;
using System.Threading;

namespace Netlib2.Timestamps
{
    /// <summary>
    /// Clock in microseconds, shared by the modules: it runs on the local monotonic timer and is
    /// moved by corrections from the master. A master clock is set by ApplyCorrection(ts, true).
    /// </summary>
    public class NetlibMasterTime
    {
        private const int WaitTickMs = 10;
        private static readonly long StartUnixUsec = (DateTime.UtcNow.Ticks - new DateTime(1970, 1, 1).Ticks) / 10;
        private static readonly Stopwatch Timer = Stopwatch.StartNew();
        private long _offset;
        private volatile bool _isValid;
        private volatile bool _isMaster;

        public long SyncTimestamp
        {
            get { return StartUnixUsec + Timer.Elapsed.Ticks / 10 + Interlocked.Read(ref _offset); }
        }

        public bool IsValid
        {
            get { return _isValid; }
        }

        public bool IsMaster
        {
            get { return _isMaster; }
        }

        /// <summary>
        /// Moves the clock so that it reads timestamp now; the clock is then valid, and master when
        /// isMaster is set.
        /// </summary>
        public void ApplyCorrection(long timestamp, bool isMaster)
        {
            Interlocked.Add(ref _offset, timestamp - SyncTimestamp);
            _isMaster = isMaster;
            _isValid = true;
        }

        public void WaitUntilValid(EventWaitHandle terminate)
        {
            while (!IsValid && !terminate.WaitOne(WaitTickMs))
            {
            }
        }
    }
}
