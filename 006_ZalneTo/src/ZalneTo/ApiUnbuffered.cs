/*
 * Public facade over one StreamLogicUnbuff, created in the constructor with the shared Timestamps
 * instance. The logic's render and loader-failed events are re-raised with this object as sender,
 * and the other calls pass through to it under _lock. After Dispose the reference is null, so the
 * getters return StreamStates.None or 0 and StartLoader does nothing.
 */
using System;
using Netlib2.SyncPrimitives;

namespace ZalneTo
{
    public class ApiUnbuffered : IDisposable
    {
        /// <summary>
        /// Static, so one flag is shared by every instance.
        /// </summary>
        public static ThreadSafeBool IsHardwareAccelerated = new ThreadSafeBool(false);

        private StreamLogicUnbuff _logic;

        public delegate void DlgLoaderFailed(object sender, string message);
        public delegate void DlgMessage(object sender, string message, string caption);
        public delegate void DlgRender(object sender, double timestamp, IntPtr bitmap, int width, int height);
        public event DlgRender OnRenderFrame;
        public event DlgLoaderFailed OnLoaderFailed;

        private void OnRenderFrameInt(double timestamp, IntPtr bitmap, int width, int height)
        {
            // With no handler attached the frame is simply dropped.
            OnRenderFrame?.Invoke(this, timestamp, bitmap, width, height);
        }

        private void OnLoaderFailedInt(object sender, string message)
        {
            // The failure is logged only when a handler is attached.
            if (OnLoaderFailed != null)
            {
                OnLoaderFailed(this, message);
                LogSender._Log("Loader failed: {0}", message);
            }
        }

        private readonly object _lock = new object();
        public ApiUnbuffered()
        {
            lock (_lock)
            {
                _logic = new StreamLogicUnbuff(Timestamps.Instance());
                _logic.OnRenderFrame += OnRenderFrameInt;
                _logic.OnLoaderFailed += OnLoaderFailedInt;
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                // Nulling the reference makes a second Dispose a no-op through the
                // null-conditional call.
                _logic?.Dispose();
                _logic = null;
            }
        }

        public StreamStates GetStreamState()
        {
            lock (_lock)
            {
                return _logic?.GetStreamState() ?? StreamStates.None;
            }
        }

        public int GetRetryCount()
        {
            lock (_lock)
            {
                return _logic?.GetRetryCount() ?? 0;
            }
        }

        public double GetFirstTimestamp()
        {
            lock (_lock)
            {
                return _logic?.GetFirstTimestamp() ?? 0;
            }
        }

        public double GetLastTimestamp()
        {
            lock (_lock)
            {
                return _logic?.GetLastTimestamp() ?? 0;
            }
        }

        public UInt64 GetMasterTimestampUsec()
        {
            // Takes no lock and does not use the logic object, so it still answers after Dispose;
            // the value is cast to an unsigned 64-bit count.
            return (ulong)Timestamps.Instance().GetRtcTimestampUtc();
        }

        public void StartLoader(string uri, double startTimestamp)
        {
            lock (_lock)
            {
                _logic?.StartLoader(uri, startTimestamp);
            }
        }

        public static Timestamps GetMasterTime()
        {
            return Timestamps.Instance();
        }
    }
}
