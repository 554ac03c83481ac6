/*
 * Worker thread that opens a feed, pumps its demuxer, and turns video callbacks into Frame objects
 * pushed to a consumer; when feeding fails, it restarts the feed from the last timestamp seen. The
 * constructor wires the demuxer callbacks and the terminate event, then starts the thread. Go
 * calls StartFeeding until termination, and after each failure it counts a retry, raises
 * OnLoaderFailed, waits, and replaces the feed with a clone that is wired the same way.
 * StartFeeding opens the source at _timestampFrom and calls Demuxer().Feed in a loop, requiring at
 * least BytesDownloadThreshold bytes per 30 s of source uptime. VideoData reuses one Frame per
 * run, and Push retries the consumer until it accepts the frame, shutdown is requested or the
 * thread terminates.
 */
using System;
using System.Globalization;
using System.Threading;
using Netlib2.SyncPrimitives;

namespace ZalneTo
{
    internal sealed class Loader : Netlib2.Basis.NetlibThread
    {
        private Feed _feed;
        private readonly IBaseConsumer _baseConsumer;
        private Frame _currentFrame;
        /// <summary>
        /// Only the first non-empty extra data of a run is kept; ResetLoader clears it.
        /// </summary>
        private byte[] _extraAudioData;
        private byte[] _extraVideoData;
        private int _frameWidth;
        private int _frameHeight;

        private bool _wasFirstFrame;
        private readonly ThreadSafeLong _retryCount; //controls emergency restart when unable to handle problem for long time
        private readonly ThreadSafeDouble _timestampFrom; //needed for general loader
        private readonly ThreadSafeDouble _timestampCurrent; //used for reload, to know where to restart

        private readonly HrTimer _hrTimer;
        /// <summary>
        /// Idle milliseconds and processing microseconds per statistics interval; DisplayStatistics
        /// sets both back to zero.
        /// </summary>
        private ulong _idleTimeMs;
        private ulong _processingTimeUs;
        /// <summary>
        /// Default idle time used by IdleLoader and between Push retries.
        /// </summary>
        public static int SleepTick = 5;
        public static bool IsStatisticsDisplayed = false;
        public static int BytesDownloadThreshold = 10000;  // Mininmum amount of data that must be streamed in a 30 second interval 

        public delegate void DlgFirstFrame(object sender, double startupTimestamp, double firstFrameTimestamp);
        /// <summary>
        /// Raised from Push once per run, for that run's first frame.
        /// </summary>
        public DlgFirstFrame OnFirstFrame;

        public delegate void DlgLoaderFailed(object sender, string message);
        public DlgLoaderFailed OnLoaderFailed;

        public delegate void DlgStreamEnd(object sender);

        public delegate void DlgRestartRenderer();

        /// <summary>
        /// When another thread sets it, the callbacks drop data and the next feed iteration throws,
        /// so Go restarts the feed.
        /// </summary>
        public readonly ThreadSafeBool ForceRestart;
        /// <summary>
        /// Zero means no keyframe has been seen yet in this run; frames are dropped until one
        /// arrives.
        /// </summary>
        private readonly ThreadSafeDouble _keyFrameTimestamp;

        public Loader(Feed feed, IBaseConsumer baseConsumer, double timestampFrom)
        {
            _retryCount = new ThreadSafeLong(0);
            _timestampFrom = new ThreadSafeDouble(0);
            _timestampCurrent = new ThreadSafeDouble(0);
            _hrTimer = new HrTimer();
            ForceRestart = new ThreadSafeBool(false);
            _keyFrameTimestamp = new ThreadSafeDouble(0);

            // All state is set and the handlers are wired before Start, because the thread reads
            // them as soon as Go runs.
            ThreadName = "CLoader(" + GetHashCode() + ")";
            _feed = feed;
            _baseConsumer = baseConsumer;
            _timestampFrom.Value = timestampFrom;

            ResetLoader();
            SetFeedHandlers();
            _hrTimer.Start();
            Start();
        }

        private void SetFeedHandlers()
        {
            // The source's waits end when this thread's terminate handle is set.
            _feed.Source().SetTerminateEvent(TerminateEventHandle);
            _feed.Demuxer().HandleAudioInit = AudioInit;
            _feed.Demuxer().HandleVideoInit = VideoInit;
            _feed.Demuxer().HandleAudioData = AudioData;
            _feed.Demuxer().HandleVideoData = VideoData;
        }

        /// <summary>
        /// Clears per-run state, so the next run builds a new Frame with fresh extra data.
        /// </summary>
        private void ResetLoader()
        {
            _timestampCurrent.Value = 0;
            _currentFrame = null; //no frame is passed - avoid timestamps mixing caused by frb reset
            _wasFirstFrame = false;
            _extraAudioData = null;
            _extraVideoData = null;
        }

        public void Dispose()
        {
            LogSender._Log("I LDR9089 Dispose loader instance");
            base.Dispose();
            _hrTimer.Stop();
            LogSender._Log("I LDR9090 Dispose feed instance");
            _feed?.Dispose();
        }

        /// <summary>
        /// Number of consecutive failed runs, because VideoData resets it to zero whenever video
        /// arrives.
        /// </summary>
        public int GetRetryCount()
        {
            return (int)_retryCount.Value;
        }

        private void IdleLoader(int idleTimeMs = -1)
        {
            // Sleeps in slices of at most 100 ms so termination is noticed quickly; e.g. 300 ms
            // gives sleeps of 100, 100 and 100, and the default a single SleepTick.
            int i = idleTimeMs < 0 ? SleepTick : idleTimeMs;
            while (i > 0 && !IsTerminated)
            {
                Thread.Sleep(Math.Min(i, 100));
                i -= 100;
            }
            // Adds the requested time, even when termination cut the sleep short.
            _idleTimeMs += (ulong)(idleTimeMs < 0 ? SleepTick : idleTimeMs);
        }

        protected override void Go()
        {
            _retryCount.Value = 0;
            while (!IsTerminated)
            {
                try
                {
                    StartFeeding();
                    // StartFeeding returns normally only when the thread is terminated.
                    _feed.Dispose();
                }
                catch (ThreadAbortException ex)
                {
                    _feed.Dispose();
                    LogSender._Log("A LDR1049 Aborting loader's thread: {0}", ex.Message);
                    InitiateShutdown();
                }
                catch (Exception ex)
                {
                    LogSender._Log("A LDR1050 Unable to load stream ({0}): {1}", GetHashCode(), ex.Message);
                    ++_retryCount.Value;
                    if (!IsTerminated)
                    {
                        // Not raised during shutdown.
                        OnLoaderFailed?.Invoke(this, ex.Message);
                    }
                }

                if (IsTerminated)
                {
                    break;
                }

                try
                {
                    // A non-negative start moves forward to the last video timestamp of the failed
                    // run: from 100 with a last frame at 250, it becomes 250. A negative start,
                    // meaning live, stays as it is.
                    _timestampFrom.Value = _timestampFrom.Value >= 0 ? Math.Max(_timestampCurrent.Value, _timestampFrom.Value) : _timestampFrom.Value;

                    LogSender._Log("I LDR1057 ({0}) Reconnecting at timestamp: {1}", _retryCount.Value, _timestampFrom.Value);
                    // Waits 300 ms if the failed run produced a frame, and 2 s otherwise.
                    IdleLoader(_wasFirstFrame ? 300 : 2000);
                    ResetLoader();

                    // The clone is taken before the old feed is disposed, because it is built from
                    // it.
                    var clone = _feed.Clone();
                    _feed?.Dispose();
                    _feed = clone;

                    // The clone needs the terminate event and the callbacks again; Flush drops
                    // what the consumer holds from the failed run.
                    SetFeedHandlers();
                    _baseConsumer.Flush();
                }
                catch (Exception e)
                {
                    // The loop then tries StartFeeding again with whatever _feed holds.
                    LogSender._Log("E LDR1090 Exception while restarting loader: {0}", e.Message);
                }
            } //while (!IsTerminated)

            LogSender._Log("I LDR1049 Loader is terminated (IsTerminated = {0})", IsTerminated);
        }

        /// <summary>
        /// Throws to end a run when too little data arrives or a restart is forced; otherwise loops
        /// until terminated.
        /// </summary>
        private void StartFeeding()
        {
            _keyFrameTimestamp.Value = 0;
            _timestampCurrent.Value = 0;
            _idleTimeMs = _processingTimeUs = 0;
            const ulong feedStatisticsDisplayms = 30000;  // Display statistics only if Feed works for more than 30 s
            // The first check is at 30 000 ms of source uptime, and DisplayStatistics moves the
            // next check forward by 30 000 each time.
            ulong uptimeMs, nextUptimeMs = feedStatisticsDisplayms;
            int previousTimeConsumedMs = 0;

            int bytesDownloadedLastInterval = 0;  // Expecting that minimum data is downloaded in a period of 30 s

            // An exception from Open counts as a failed run in Go.
            _feed.Source().Open(_timestampFrom.Value);
            while (!IsTerminated)
            {
                Thread.Sleep(1);
                uptimeMs = _feed.Source().GetUptimeMs();
                if (uptimeMs >= nextUptimeMs)
                {
                    // Example: only 8 000 bytes in the interval, under the default 10 000, ends
                    // the run.
                    if (bytesDownloadedLastInterval < BytesDownloadThreshold)
                    {
                        throw new Exception(string.Format("A LDR1059 Nothing was streamed ({0} bytes) in last {1} ms. Restarting loader", bytesDownloadedLastInterval, feedStatisticsDisplayms));
                    }

                    bytesDownloadedLastInterval = 0;

                    DisplayStatistics(feedStatisticsDisplayms, ref uptimeMs, ref nextUptimeMs, ref previousTimeConsumedMs);
                }

                var size = _feed.Demuxer().Feed();
                bytesDownloadedLastInterval += (int)size;
                // The flag is cleared before throwing, so one request causes one restart, counted
                // as a retry and reported through OnLoaderFailed.
                if (ForceRestart.IsTrue)
                {
                    ForceRestart.Reset();
                    throw new Exception("Forced restart of loader by the higher layer logic");
                }
            }

            // Reached only on termination.
            _feed.Source().Close();
        }

        private void DisplayStatistics(ulong nextUptimeStep, ref ulong uptimeMs, ref ulong nextUptimeMs, ref int previousTimeConsumedMs)
        {
            // Time since the previous check: with uptime 30 050, next 30 000 and step 30 000, the
            // delta is 30 050 and next becomes 60 000.
            ulong uptimeDelta = uptimeMs - nextUptimeMs + nextUptimeStep;
            nextUptimeMs += nextUptimeStep;
            ulong timeConsumedMsSum = _feed.Source().GetTimeConsumedMs();
            // Difference of the cumulative source total; with 6 005 ms of 30 050 the load is 19%.
            int timeConsumedMsPeriod = (int)timeConsumedMsSum - previousTimeConsumedMs;
            previousTimeConsumedMs = (int)timeConsumedMsSum;
            int timeConsumptionLoad = timeConsumedMsPeriod * 100 / (int)uptimeDelta;

            // Processing time includes the idle waits inside Push, so idle time is subtracted.
            // When idle is larger, the unsigned subtraction wraps, and the next check sets the
            // result to 0.
            ulong timeProcessingUs = ((_processingTimeUs - _idleTimeMs * 1000) * 100) / (uptimeDelta * 1000);
            if (_processingTimeUs < _idleTimeMs * 1000)
            {
                timeProcessingUs = 0;
            }
            ulong idleTimeConsumed = _idleTimeMs * 100 / uptimeDelta;
            if (IsStatisticsDisplayed)
            {
                LogSender._Log("I LDR9856 Time consumption: feed stream {0}% ({1} ms), process stream: {2}% ({3} ms), idle: {4}% ({5} ms)", timeConsumptionLoad, timeConsumedMsPeriod, timeProcessingUs, _processingTimeUs / 1000, idleTimeConsumed, _idleTimeMs);
            }
            // Counters are cleared every interval, whether or not the statistics are logged.
            _idleTimeMs = 0;
            _processingTimeUs = 0;
        }

        /// <summary>
        /// Keeps a copy of the first non-empty extra data of a run; later calls are logged only.
        /// </summary>
        public void AudioInit(byte[] extraData)
        {
            if (ForceRestart.IsTrue)
            {
                return;
            }
            LogSender._Log("I LDR2010 Audio stream initialized");

            if (extraData != null)
            {
                int ed_len = extraData.Length;
                if (ed_len > 0 && _extraAudioData == null)
                {
                    _extraAudioData = new byte[ed_len];
                    Array.Copy(extraData, _extraAudioData, ed_len);
                }
            }
        }

        /// <summary>
        /// Width and height are overwritten on every call; extra data is copied only once per run.
        /// </summary>
        public void VideoInit(byte[] extraData, int width, int height)
        {
            if (ForceRestart.IsTrue)
            {
                return;
            }
            LogSender._Log("I LDR2012 Video stream initialized");

            if (extraData != null && extraData.Length > 0 && _extraVideoData == null)
            {
                int ed_len = extraData.Length;
                _extraVideoData = new byte[ed_len];
                Array.Copy(extraData, _extraVideoData, ed_len);
            }

            _frameWidth = width;
            _frameHeight = height;
        }

        /// <summary>
        /// Audio payloads are dropped.
        /// </summary>
        private static void AudioData(double timestamp, bool isKeyFrame, byte[] data)
        {
        }

        private void VideoData(double timestamp, bool isKeyFrame, byte[] data)
        {
            if (ForceRestart.IsTrue)
            {
                return;
            }
            ulong beginProcessingTimeUs = 0;
            try
            {
                // Video arriving proves the feed works, so consecutive failures start counting
                // again from zero.
                _retryCount.Value = 0;                        // Reset retry counter only in video function
                beginProcessingTimeUs = (ulong)_hrTimer.GetMicroseconds();
                // Lowers the start to the earliest timestamp seen, so a reconnect never begins
                // after it; a negative live start stays negative.
                _timestampFrom.Value = Math.Min(_timestampFrom.Value, timestamp);
                var prevTimestampCurrent = _timestampCurrent.Value;
                // The cast drops the fraction, so 12.7 is stored as 12.
                _timestampCurrent.Value = (ulong)timestamp;
                if (isKeyFrame)
                {
                    _keyFrameTimestamp.Value = timestamp;
                }

                // Frames before the first keyframe are dropped; a keyframe at timestamp 0 also
                // counts as none.
                if (_keyFrameTimestamp.Value < double.Epsilon)                     //! first gop must have valid keyframe at start (stream must contain keyframes at beginning)
                {
                    return;
                }

                // One Frame instance is created per run and filled again for every push, so the
                // consumer gets the same object each time.
                if (_currentFrame == null)
                {
                    _currentFrame = new Frame(Frame.FrameType.Video, isKeyFrame, _keyFrameTimestamp.Value, timestamp, _extraVideoData);
                    _currentFrame.SetFrameSource(_feed.GetSourceType());
                }
                _currentFrame.SetWidth(_frameWidth);
                _currentFrame.SetHeight(_frameHeight);
                _currentFrame.SetKeyframeFlag(isKeyFrame);
                _currentFrame.SetTimestamp(timestamp);
                _currentFrame.SetKeyframeTimestamp(_keyFrameTimestamp.Value);
                // Holds the previous frame's truncated timestamp, or 0 for a run's first frame.
                _currentFrame.SetPreviousFrameTimestamp(prevTimestampCurrent);
                _currentFrame.SetData(data);

                Push(_currentFrame);
            }
            finally
            {
                // Also runs on the keyframe-wait return, and includes time spent retrying in Push.
                _processingTimeUs += (ulong)_hrTimer.GetMicroseconds() - beginProcessingTimeUs;
            }
        }

        public void Push(Frame frame)
        {
            if (!_wasFirstFrame)
            {
                _wasFirstFrame = true;
                LogSender._Log("I LDR2143 First frame from loader {0} is {1}", GetHashCode().ToString(CultureInfo.InvariantCulture), frame.GetTimestamp().ToString("00.000"));
                OnFirstFrame?.Invoke(this, _timestampFrom.Value, frame.GetTimestamp());
            }

            PushResult result = PushResult.Retry;
            while (result == PushResult.Retry && !IsTerminated)
            {
                result = _baseConsumer.Push(frame);
                if (result == PushResult.Retry)
                {
                    IdleLoader();
                }
            }
            // Any result other than Retry ends the loop; only Shutdown stops the thread.
            if (result == PushResult.Shutdown)
            {
                LogSender._Log("I LDR2122 SHUTDOWN command from the storage container");
                InitiateShutdown();
            }
        }
    }
}
