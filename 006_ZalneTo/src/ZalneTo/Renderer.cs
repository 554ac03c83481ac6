/*
 * Decodes pushed video frames with FFmpeg and hands each shown picture to OnBitmapRendered, either
 * as a DXVA2 surface pointer or as a BGR24 bitmap made by swscale. Push paces frames against the
 * sync master's clock: it returns Retry while a frame is early, hides late non-keyframes while
 * still decoding them, and opens the decoder from the first video frame before DecodeFrame runs.
 * Every public entry point holds _lock. Flush pairs ReleaseAll with InitAll, so the next video
 * frame reopens the decoder and a new clock bias is taken. Creating and tearing down the codec
 * context also takes GlobalLock.LockObject.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Security;
using FFmpeg.AutoGen;
using FFmpegHelper;
using Netlib2.SyncPrimitives;

namespace ZalneTo
{
    public class Renderer: IBaseConsumer, IDisposable
    {
        /// <summary>
        /// Frames whose timestamp trails the adjusted master clock by more than this many seconds
        /// can be decoded without being shown in Push.
        /// </summary>
        private const double SkipLateFramesSeconds = 5;
        /// <summary>
        /// Process-wide switch, read when a decoder opens; a decoder keeps the mode it was opened
        /// in.
        /// </summary>
        public static bool IsVideoAccelerated = false;
        /// <summary>
        /// Shows one of every N frames that reach the throttle in DecodeFrame, N being this value;
        /// values of 1 or less show every frame. It is shared by all instances.
        /// </summary>
        public static ThreadSafeLong RenderEveryFrame = new ThreadSafeLong(1);

        // Sync master
        private readonly Timestamps _syncMaster;

        // Video codec stuff
        private readonly AVCodecID _videoCodec;
        /// <summary>
        /// Created on the first video frame and null until then; ReleaseAll closes and frees it.
        /// </summary>
        private unsafe AVCodecContext* _videoCodecContext;
        private unsafe AVBitStreamFilterContext* _videoFilter;
        private unsafe AVFrame* _avPicture;

        // RGB convertation
        private unsafe void* _avBuffer;
        private bool _isInAcceleratedMode;

        // Software conversion
        private unsafe AVFrame* _avRgb;
        private unsafe SwsContext* _swsContext;
        /// <summary>
        /// Counts frames that reach the throttle in DecodeFrame since the last shown one; InitAll
        /// does not reset it, so the count survives Flush.
        /// </summary>
        private int _renderSkipCounter;

        /// <summary>
        /// Invoked synchronously on the thread that called Push, while _lock is held.
        /// </summary>
        public DlgHandleBitmap OnBitmapRendered;

        /// <summary>
        /// For accelerated output, bitmap is the hardware surface and width and height are -1. For
        /// software output it points at the BGR24 pixels in a buffer that later frames reuse.
        /// </summary>
        public delegate void DlgHandleBitmap(object sender, double timestamp, IntPtr bitmap, int width, int height);

        /// <summary>
        /// Static, so FFmpeg's global registration runs once per process rather than once per
        /// instance or per Flush.
        /// </summary>
        private static readonly ThreadSafeBool IsFfmpegInitialized = new ThreadSafeBool(false);

        private readonly object _lock = new object();
        /// <summary>
        /// Offset in seconds that is subtracted from the master clock to line it up with frame
        /// timestamps. It is set by the first frame that reaches the clock check after construction
        /// or Flush.
        /// </summary>
        private readonly ThreadSafeDouble _masterBias = new ThreadSafeDouble(0);
        private readonly ThreadSafeBool _isMasterBiasInitialized = new ThreadSafeBool(false);
        /// <summary>
        /// Set as soon as decoder setup starts, even if setup later throws, so setup is tried once
        /// per construction or Flush.
        /// </summary>
        private readonly ThreadSafeBool _isVideoInitialized = new ThreadSafeBool(false);
        private readonly ThreadSafeBool _isAudioInitialized = new ThreadSafeBool(false);
        /// <summary>
        /// Set only after the codec opened and any bitstream filter was created; DecodeFrame does
        /// nothing while it is clear.
        /// </summary>
        private readonly ThreadSafeBool _isValid = new ThreadSafeBool(false);
        /// <summary>
        /// Master time in seconds at the last push that passed the early-frame check. Late
        /// non-keyframes are hidden only when that push was under one second earlier.
        /// </summary>
        private readonly ThreadSafeDouble _previousFrameRenderedAt = new ThreadSafeDouble(0);
        /// <summary>
        /// Timestamp of the last picture presented in accelerated mode; DecodeFrame compares
        /// against it to detect a repeated frame.
        /// </summary>
        private readonly ThreadSafeDouble _previousRenderedFrameTimestamp = new ThreadSafeDouble(0);

        /// <summary>
        /// syncMaster may be null, in which case Push does no pacing and never returns Retry. The
        /// picture frame is allocated here, but the decoder waits for the first video frame.
        /// </summary>
        public Renderer(AVCodecID videoCodec, Timestamps syncMaster)
        {
            _syncMaster = syncMaster;
            _videoCodec = videoCodec;

            lock (_lock)
            {
                InitAll();
            }
        }

        /// <summary>
        /// Resets per-stream state and allocates the picture frame without freeing anything, which
        /// is why Flush runs ReleaseAll first.
        /// </summary>
        private unsafe void InitAll()
        {
            _masterBias.Value = -1;
            _previousFrameRenderedAt.Value = 0;
            _isMasterBiasInitialized.Reset();
            _isVideoInitialized.Reset();
            _isAudioInitialized.Reset();
            _isValid.Reset();
            // No frame has been presented yet, so no timestamp (0 included) counts as a repeat.
            _previousRenderedFrameTimestamp.Value = double.MinValue;

            _videoFilter = null;

            // Initialize FFmpeg library
            if (IsFfmpegInitialized.IsFalse)
            {
                ffmpeg.avformat_network_init();
                ffmpeg.avcodec_register_all();
                ffmpeg.av_register_all();
                IsFfmpegInitialized.Set();
            }

            // Allocate video frame
            _avPicture = ffmpeg.av_frame_alloc();
        }

        /// <summary>
        /// Taking _lock makes disposal wait for a Push in progress.
        /// </summary>
        public void Dispose()
        {
            LogSender._Log("I RV2902 CRenderer::~dtor() called for instance {0}", GetHashCode());

            lock (_lock)
            {
                ReleaseAll();
            }
        }

        /// <summary>
        /// Free everything
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        private unsafe void ReleaseAll()
        {
            // Cleared first so DecodeFrame does nothing on a half-released decoder. Each pointer
            // is nulled after freeing, so a later ReleaseAll, from Dispose after Flush for
            // example, skips it.
            _isValid.Reset();

            // Uses the same global lock as InitVideoDecoder, so codec contexts are never opened
            // and closed at the same time by different Renderer instances.
            lock (GlobalLock.LockObject)
            {
                if ((IntPtr) _videoCodecContext != IntPtr.Zero)
                {
                    ffmpeg.avcodec_close(_videoCodecContext);

                    if (_isInAcceleratedMode)
                    {
                        // DXVA teardown follows the mode the decoder was opened in and needs the
                        // codec context, so it runs before the context is freed.
                        CoreException.ExecuteNoExceptions(() => { DXVAHelper.uninit(_videoCodecContext); });
                    }

                    // avcodec_free_context receives the field's address and nulls it through it.
                    fixed (AVCodecContext** codecContext = &_videoCodecContext)
                    {
                        ffmpeg.avcodec_free_context(codecContext);
                    }
                    _videoCodecContext = null;
                }
            }

            if ((IntPtr) _avPicture != IntPtr.Zero)
            {
                ffmpeg.av_frame_unref(_avPicture);
                ffmpeg.av_free(_avPicture);
                _avPicture = null;
            }

            if ((IntPtr) _avRgb != IntPtr.Zero)
            {
                ffmpeg.av_free(_avRgb);
                _avRgb = null;
            }

            if ((IntPtr) _videoFilter != IntPtr.Zero)
            {
                ffmpeg.av_bitstream_filter_close(_videoFilter);
                _videoFilter = null;
            }

            if ((IntPtr) _swsContext != IntPtr.Zero)
            {
                ffmpeg.sws_freeContext(_swsContext);
                _swsContext = null;
            }

            if ((IntPtr) _avBuffer != IntPtr.Zero)
            {
                ffmpeg.av_free(_avBuffer);
                _avBuffer = null;
            }
        }

        /// <summary>
        /// After this, the next video frame reopens the decoder with its own size and extradata,
        /// and the next clocked frame sets a new bias.
        /// </summary>
        public void Flush()
        {
            lock (_lock)
            {
                ReleaseAll();
                InitAll();
            }
        }

        public PushResult Push(Frame frame)
        {
            // Defaults to showing the frame; Push may still hide it when it is late or throttled.
            return Push(frame, true);
        }

        /// <summary>
        /// Returns Retry only when the frame is early against the sync master, so the caller is
        /// expected to push the same frame again later. Otherwise the frame is decoded under _lock
        /// and Ok is returned; decoder failures surface as exceptions.
        /// </summary>
        public PushResult Push(Frame frame, bool show)
        {
            lock (_lock)
            {
                if (_syncMaster != null)
                {
                    // Dividing by 1,000,000 puts the master clock on the same seconds scale as
                    // frame timestamps.
                    var masterTimestamp = _syncMaster.GetRtcTimestamp() / 1000000.0;
                    if (_isMasterBiasInitialized.IsFalse)
                    {
                        _isMasterBiasInitialized.Set();
                        // The extra 0.5 puts the first frame half a second ahead. For example,
                        // master 100.0 and frame 10.0 give bias 90.5 and adjusted time 9.5, so the
                        // frame is retried until the master reaches 100.5.
                        _masterBias.Value = masterTimestamp - frame.GetTimestamp() + 0.5;
                    }

                    // Calculate adjusted master time
                    var adjustedMasterTimestamp = masterTimestamp - _masterBias.Value;
                    // Early frames wait. The exception is a frame that arrives before the video
                    // decoder is set up while the master reports stopped; it goes through at once.
                    if (adjustedMasterTimestamp < frame.GetTimestamp())
                        if (!_isVideoInitialized.IsFalse || !_syncMaster.IsStopped())
                            return PushResult.Retry;

                    // More than five seconds behind: a non-keyframe is still decoded, so later
                    // frames keep their references, but it is hidden.
                    if (adjustedMasterTimestamp > frame.GetTimestamp() + SkipLateFramesSeconds)
                    {
                        if (_isVideoInitialized.IsTrue && masterTimestamp - _previousFrameRenderedAt.Value < 1)
                            if (!frame.GetKeyframeFlag())
                                show = false;
                    }
                    _previousFrameRenderedAt.Value = masterTimestamp;
                }

                // Each initializer ignores frames of the other kind, so each flag is set by the
                // first frame of its own type.
                if (_isVideoInitialized.IsFalse)
                {
                    InitVideoDecoder(frame);
                }
                if (_isAudioInitialized.IsFalse)
                {
                    InitAudioDecoder(frame);
                }
                DecodeFrame(frame, show);
            }
            return PushResult.Ok;
        }

        /// <summary>
        /// Opens the decoder from the first video frame, taking the coded size and extradata from
        /// it. A throw leaves _isVideoInitialized set and _isValid clear, so DecodeFrame drops
        /// every later frame until Flush.
        /// </summary>
        private unsafe void InitVideoDecoder(Frame frame)
        {
            if (frame.GetType() != Frame.FrameType.Video)
                return;
            // Lock global lock
            lock (GlobalLock.LockObject)
            {
                _isVideoInitialized.Set();
                LogSender._Log("I SPIF2300 Initialize video codec");

                // Find decoder
                var codec = ffmpeg.avcodec_find_decoder(_videoCodec);
                if ((IntPtr) codec == IntPtr.Zero)
                    throw new Exception("E SPIF2301 Unable to find video decoder");

                _videoCodecContext = ffmpeg.avcodec_alloc_context3(codec);
                if ((IntPtr) _videoCodecContext == IntPtr.Zero)
                    throw new Exception("E SPIF2302 Unable to allocate codec context for video codec");
                if (ffmpeg.avcodec_get_context_defaults3(_videoCodecContext, codec) != 0)
                    throw new Exception("E SPIF2322 Unable to get codec context defaults for video codec");
                _videoCodecContext->coded_width = frame.GetWidth();
                _videoCodecContext->coded_height = frame.GetHeight();

                // Single-threaded decoding, with the default discard levels for frames, IDCT and
                // loop filter.
                _videoCodecContext->thread_count = 1;
                _videoCodecContext->workaround_bugs = 1;
                _videoCodecContext->lowres = 0;
                _videoCodecContext->idct_algo = 0;
                _videoCodecContext->skip_frame = AVDiscard.AVDISCARD_DEFAULT;
                _videoCodecContext->skip_idct = AVDiscard.AVDISCARD_DEFAULT;
                _videoCodecContext->skip_loop_filter = AVDiscard.AVDISCARD_DEFAULT;
                _videoCodecContext->error_concealment = 3;
                
                var extraSize = frame.GetExtraSize();
                if (extraSize > 0)
                {
                    // The buffer has the zeroed padding FFmpeg requires after extradata, which
                    // extradata_size leaves out. The codec context owns the buffer from here on.
                    _videoCodecContext->extradata = (byte*) ffmpeg.av_mallocz((ulong) (extraSize + ffmpeg.AV_INPUT_BUFFER_PADDING_SIZE));
                    var dt = frame.GetExtraData();
                    System.Runtime.InteropServices.Marshal.Copy(dt, 0, (IntPtr)_videoCodecContext->extradata, dt.Length);
                    _videoCodecContext->extradata_size = dt.Length;
                }
                if (_videoCodecContext->lowres != 0)
                    _videoCodecContext->flags |= ffmpeg.AV_CODEC_FLAG_EMU_EDGE;

                _videoCodecContext->flags2 |= ffmpeg.CODEC_FLAG2_FAST;

                if ((codec->capabilities & ffmpeg.AV_CODEC_CAP_DR1) != 0)
                    _videoCodecContext->flags |= ffmpeg.AV_CODEC_FLAG_EMU_EDGE;

                // DXVA2 is attached before avcodec_open2, so hardware setup is in place when the
                // codec opens.
                if (IsVideoAccelerated)
                    if (DXVAHelper.init(_videoCodecContext, codec) < 0)
                        throw new Exception("E RND0001 Unable to initialize DXVA2 acceleration");
                // Records the mode the decoder was opened in, for DecodeFrame, which throws if the
                // static flag changes later, and for ReleaseAll.
                _isInAcceleratedMode = IsVideoAccelerated;

                // Open codec
                var result = ffmpeg.avcodec_open2(_videoCodecContext, codec, null);

                // Opening codec error handling
                if (result < 0)
                    throw new Exception(
                        string.Format("W SPIF2310 Unable to open stream codec for video stream (code {0})", result));
                // Only H.264 with extradata gets the mp4-to-Annex-B bitstream filter; ReleaseAll
                // closes it.
                if (_videoCodec == AVCodecID.AV_CODEC_ID_H264)
                    if (extraSize > 0)
                    {
                        _videoFilter = ffmpeg.av_bitstream_filter_init("h264_mp4toannexb");

                        if ((IntPtr) _videoFilter == IntPtr.Zero)
                            throw new Exception("E SPIF2322 Unable to initialize bitstream filter");
                    }

                _isValid.Set();
                LogSender._Log("I SPIF2330 Video codec successfully initialized");
            }
        }

        /// <summary>
        /// Audio frames are not decoded; the flag only records that one has arrived.
        /// </summary>
        private void InitAudioDecoder(Frame frame)
        {
            if (frame.GetType() != Frame.FrameType.Audio)
                return;
            _isAudioInitialized.Set();
        }

        /// <summary>
        /// Decodes one frame unless it repeats the last presented timestamp, applies the every-Nth
        /// throttle, then presents the picture. The packet buffer allocated here is freed on each
        /// way out, including the decode-error throw.
        /// </summary>
        private unsafe void DecodeFrame(Frame frame, bool show)
        {
            // Checked before anything else, so a changed IsVideoAccelerated makes each push throw
            // until a newly opened decoder records the new mode.
            if (IsVideoAccelerated != _isInAcceleratedMode)
                throw new CoreException("Hardware acceleration mode has changed - stream must be restarted");
            if (_isVideoInitialized.IsFalse)
                return;
            if (_isValid.IsFalse)
                return;

            // Read video frame
            var packet = new AVPacket();
            ffmpeg.av_init_packet(&packet);
            // Every packet is flagged as a keyframe, whatever the frame's own flag says.
            packet.flags |= ffmpeg.AV_PKT_FLAG_KEY;

            var timestamp = frame.GetTimestamp();
            var piece = frame.GetData();
            
            // Timestamps in seconds are scaled to the 90 kHz clock; 12.5 s gives pts and dts of
            // 1,125,000.
            packet.dts = packet.pts = (long) (timestamp * 90000);
            // The payload is copied into an FFmpeg-allocated buffer with the zeroed padding the
            // decoder may read past the end, which is freed explicitly on each way out.
            packet.data = (byte*) ffmpeg.av_mallocz((ulong) (piece.Length + ffmpeg.AV_INPUT_BUFFER_PADDING_SIZE));
            packet.size = frame.GetDataSize();
            System.Runtime.InteropServices.Marshal.Copy(piece, 0,
                                                        (IntPtr) packet.data, packet.size);

            int decodeFrame;
            // A timestamp within 0.00001 s of the last presented one counts as a repeat. The value
            // compared here is written only in the accelerated branch below.
            if (Math.Abs(_previousRenderedFrameTimestamp.Value - timestamp) > 0.00001 && (IntPtr)_videoCodecContext != IntPtr.Zero && (IntPtr)_avPicture != IntPtr.Zero)
            {
                // The last picture is kept until a new decode, so a repeated frame presents it again.
                ffmpeg.av_frame_unref(_avPicture);
                var decodedBytes = ffmpeg.avcodec_decode_video2(_videoCodecContext, _avPicture, &decodeFrame, &packet);
                // Error?
                if (decodedBytes < 0)
                {
                    ffmpeg.av_free(packet.data);
                    throw new Exception(
                        string.Format("W RV1001 Error while decoding frame with timestamp {0:00.000}",
                                      frame.GetTimestamp()));
                }
            }
            else
                if (!show)
                {
                    ffmpeg.av_free(packet.data);
                    return;
                }
                else
                    decodeFrame = 1;

            // Counts every frame reaching this point, whether decoded or repeated. With
            // RenderEveryFrame at 3 the counter goes 1, 2, 3, only the third frame is shown, and
            // the counter restarts from 0.
            _renderSkipCounter++;

            if (_renderSkipCounter < RenderEveryFrame.Value)
                show = false;
            else
                _renderSkipCounter = 0;
            // decodeFrame is zero when the decoder took the packet without finishing a picture, so
            // nothing is presented.
            if (decodeFrame != 0)
                if (show)
                {
                    // With DXVA2 decoding, FFmpeg keeps the hardware surface pointer in data[3].
                    // It is passed on as is, with no copy or conversion.
                    if (IsVideoAccelerated)
                    {
                        // Present frame in accelerated mode
                        OnBitmapRendered?.Invoke(this, frame.GetTimestamp(), (IntPtr) _avPicture->data[3], -1, -1);
                        _previousRenderedFrameTimestamp.Value = frame.GetTimestamp();
                    }
                    else
                    {
                        // Software conversion; the scaler and the RGB buffer are made again when the
                        // picture size changes.
                        if ((IntPtr) _swsContext != IntPtr.Zero && (_avRgb->width != _avPicture->width || _avRgb->height != _avPicture->height))
                        {
                            // Freed here and reassigned in the block below, which runs because
                            // _swsContext is now null.
                            ffmpeg.sws_freeContext(_swsContext);
                            _swsContext = null;
                            ffmpeg.av_free(_avRgb);
                            ffmpeg.av_free(_avBuffer);
                        }
                        // Builds a same-size conversion to packed BGR24. Failures are only logged,
                        // and the guard before sws_scale then skips presenting.
                        if ((IntPtr) _swsContext == IntPtr.Zero)
                        {
                            // Convert Bitmap
                            _swsContext = ffmpeg.sws_getContext(_avPicture->width, _avPicture->height,
                                _videoCodecContext->pix_fmt, _avPicture->width, _avPicture->height,
                                AVPixelFormat.AV_PIX_FMT_BGR24, ffmpeg.SWS_DIRECT_BGR, null, null, null);
                            if ((IntPtr) _swsContext == IntPtr.Zero)
                                LogSender._Log("A RV1034 Unable to create sws context");

                            _avRgb = ffmpeg.av_frame_alloc();
                            if ((IntPtr) _avRgb == IntPtr.Zero)
                                LogSender._Log("A RV1033 Unable to allocate frame");

                            // Packed BGR24 needs three bytes per pixel, so 640 x 480 needs 921,600
                            // bytes.
                            var numBytes = ffmpeg.avpicture_get_size(AVPixelFormat.AV_PIX_FMT_BGR24,
                                _avPicture->width, _avPicture->height);
                            _avBuffer = ffmpeg.av_malloc((ulong) numBytes);
                            if ((IntPtr) _avBuffer == IntPtr.Zero)
                                LogSender._Log("A RV1032 Unable to allocate rgb frame buffer");

                            ffmpeg.avpicture_fill((AVPicture*) _avRgb, (byte*) _avBuffer,
                                AVPixelFormat.AV_PIX_FMT_BGR24, _avPicture->width, _avPicture->height);
                            // Stored so the size check above can detect a change on later frames.
                            _avRgb->width = _avPicture->width;
                            _avRgb->height = _avPicture->height;
                        }
                        if ((IntPtr) _swsContext != IntPtr.Zero && (IntPtr) _avBuffer != IntPtr.Zero)
                        {
                            ffmpeg.sws_scale(_swsContext, _avPicture->data, _avPicture->linesize, 0,
                                _avPicture->height, _avRgb->data, _avRgb->linesize);

                            // Present frame
                            OnBitmapRendered?.Invoke(this, frame.GetTimestamp(), (IntPtr) _avRgb->data[0],
                                _avPicture->width, _avPicture->height);
                        }
                    }
                }
            ffmpeg.av_free(packet.data);
            ffmpeg.av_packet_unref(&packet);
        }
    }
}
