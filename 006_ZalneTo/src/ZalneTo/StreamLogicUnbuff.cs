/*
 * Runs one playback pipeline and a background thread that drives it. StartLoader tears down any
 * previous pipeline and builds a new one: an H.264 Renderer, a SmallBuffer of up to
 * SmallBuffFrames frames in front of it, and a Loader fed by a provider and demuxer picked from
 * the URI scheme. The thread repeatedly calls Feed on the small buffer. Loader and renderer
 * callbacks update the stream state and the first and last timestamps, which the getters read
 * under _lock.
 */
namespace ZalneTo
{
    using System;
    using System.Runtime.ExceptionServices;
    using System.Security;
    using FFmpeg.AutoGen;
    using Netlib2.Basis;

    internal sealed class StreamLogicUnbuff : NetlibThread  // No stream limitations
	{
        public const int SmallBuffFrames = 2500;
        public delegate void DlgRender(double timestamp, IntPtr bitmap, int width, int height);
        public delegate void DlgLoaderFailed(object sender, string message);

        public event DlgRender OnRenderFrame;
        public event DlgLoaderFailed OnLoaderFailed;

        private StreamStates _streamState;
        private readonly object _lock;
        /// <summary>
        /// A separate lock for the small buffer, so the feeding thread that holds it does not block
        /// the state and timestamp getters, which use _lock.
        /// </summary>
        private readonly object _lockSmallBuffer;
        private readonly Timestamps _masterTime;
        private Loader _loader;
        private SmallBuffer _smallBuffer;
        private IBaseConsumer _renderer;
        private double _startTimestamp;  // timestamps for visiblePlaybackRange
        private double _currentTimestamp;
        public StreamLogicUnbuff(Timestamps masterTime) : base()
		{ 
            _lock = new object();
            _lockSmallBuffer = new object();
			ThreadName = "CStreamLogicUnbuff(" + GetHashCode() + ")";
            _masterTime = masterTime;
            _streamState = StreamStates.None;
            _startTimestamp = 0;
            _currentTimestamp = 0;
			_renderer = null;
			_loader = null;
			_smallBuffer = null;
		}

        public void Dispose()
		{
		    StopPlayback();
            base.Dispose();
        }

		public StreamStates GetStreamState()
		{
			lock (_lock)
				return _streamState;
		}

		public int GetRetryCount()
		{
			lock (_lock)
				return _loader?.GetRetryCount() ?? 0;
		}

		public double GetFirstTimestamp()
		{
			lock (_lock)
			{
				return _startTimestamp;
			}
		}

		public double GetLastTimestamp()
		{
			lock (_lock)
			{
				return _currentTimestamp;
			}
		}

		/// <summary>
		/// The thread is stopped first so that Go no longer touches the small buffer while it and
		/// the other parts are disposed.
		/// </summary>
		private void StopPlayback()
		{
			Stop();
            lock (_lock)
            {
                _loader?.Dispose();
				_renderer?.Dispose();
            }
			lock (_lockSmallBuffer)
			{
				_smallBuffer?.Dispose();
			}
		}
		
		/// <summary>
		/// rtsp is matched ignoring case and goes to the RTSP demuxer. http, https and tcp are
		/// matched case-sensitively, anything else is opened as a file, and all of these are read
		/// with Spif2Demuxer. A negative timestampFrom marks the feed as live.
		/// </summary>
		private Feed CreateFeed(string liveUri, double timestampFrom)
        {
	        BaseProvider provider;
	        BaseDemuxer demuxer;

	        if (liveUri.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase))
	        {
		        provider = new DummyProvider(liveUri, null);
		        demuxer = new RtspDemuxer(provider);
	        }
	        else
	        {
		        if (liveUri.StartsWith("http://"))
			        provider = new HttpProvider(liveUri, null);
		        else if (liveUri.StartsWith("https://"))
			        provider = new HttpsProtoProvider(liveUri, null);
		        else if (liveUri.StartsWith("tcp://"))
			        provider = new TcpProvider(liveUri, null);
		        else
			        provider = new FileProvider(liveUri, null);
		        demuxer = new Spif2Demuxer(provider);
	        }

	        return new Feed(timestampFrom < 0 ? PlaybackSource.Live : PlaybackSource.Archive, provider, demuxer);
        }

        /// <summary>
        /// An empty URI leaves the state Idle without starting the thread. If building the pipeline
        /// throws, OnLoaderFailed is raised, the thread is not started, and the state stays
        /// Connecting.
        /// </summary>
        public void StartLoader(string liveUri, double timestampFrom)
        {
			StopPlayback();
            if (string.IsNullOrEmpty(liveUri))
            {
                _streamState = StreamStates.Idle;
                return;
            }

            _streamState = StreamStates.Connecting;
            try
            {
                lock (_lock)
                {
                    _renderer = new Renderer(AVCodecID.AV_CODEC_ID_H264, _masterTime)
                    {
                        OnBitmapRendered = OnBitmapRendered
                    };
                    _smallBuffer = new SmallBuffer(_renderer, SmallBuffFrames);
                    // The loader receives a clone of the feed, not the feed itself.
                    _loader = new Loader(CreateFeed(liveUri, timestampFrom).Clone(), _smallBuffer, timestampFrom)
                    {
	                    OnFirstFrame = OnFirstFrame,
	                    OnLoaderFailed = OnLoaderFailedInt
                    };
                    // The timestamps are reset so the getters do not report the previous stream
                    // before the first frame and first render arrive.
                    _startTimestamp = 0;
                    _currentTimestamp = 0;
                }
            }
            catch (Exception ex)
            {
				LogSender._Log("Error while starting unbuffered logic: {0}", ex.Message);
                OnLoaderFailed?.Invoke(this, ex.Message);
				return;
            }

            Start();
        }

        /// <summary>
        /// Lets the catch in Go also receive corrupted-state exceptions, such as access violations
        /// raised in native code.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical] // or SecuritySafeCritical
        protected override void Go()
        {
			// Each pass feeds the buffer once, then sleeps for Loader.SleepTick.
			while (!IsTerminated)
            {
                try
                {
                    lock (_lockSmallBuffer)
                    {
                        _smallBuffer?.Feed();
                    }
                    System.Threading.Thread.Sleep(Loader.SleepTick);
                }
                catch (Exception ex)
                {
	                // On any exception the loader is told to restart and the buffered frames are
	                // flushed, and the loop then continues.
	                _loader.ForceRestart.Set();
	                lock (_lockSmallBuffer)
                    {
                        _smallBuffer?.Flush();
                    }
                    LogSender._Log("Exception while feeding buffer provider: {0}{1}", ex.Message, ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// The first frame moves the state to Capturing and sets the value that GetFirstTimestamp
        /// reports.
        /// </summary>
        private void OnFirstFrame(object sender, double startupTimestamp, double firstFrameTimestamp)
        {
            lock (_lock)
            {
                _startTimestamp = startupTimestamp;
                _streamState = StreamStates.Capturing;
            }
        }

        private void OnLoaderFailedInt(object sender, string message)
        {
	        OnLoaderFailed?.Invoke(this, message);
        }
        
        /// <summary>
        /// The timestamp is stored under the lock, but the public event is raised only after the
        /// lock is released.
        /// </summary>
        private void OnBitmapRendered(object sender, double timestamp, IntPtr bitmap, int width, int height)
        {
            lock (_lock)
                _currentTimestamp = timestamp;
            OnRenderFrame?.Invoke(timestamp, bitmap, width, height);
        }
	}
}
