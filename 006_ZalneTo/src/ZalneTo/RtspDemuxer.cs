/*
 * Reads packets from an FFmpeg input context and forwards video-stream packets to HandleVideoData
 * as managed byte arrays with absolute timestamps. Feed opens the source lazily through MakeInit
 * and MakeOpen, then reads one packet per call. On a read error or a read that blocked too long,
 * it marks itself closed, closes the context and throws, so the next Feed reopens. _lock
 * serializes opening, reading and release, including a Dispose from another thread.
 */
using System;
using FFmpeg.AutoGen;
using System.Runtime.InteropServices;

namespace ZalneTo
{
    partial class RtspDemuxer: BaseDemuxer
    {
        /// <summary>
        /// False until an open succeeds, and false again after a failed or stalled read; Feed opens
        /// whenever it is false.
        /// </summary>
        private bool _isOpened;
        private unsafe AVFormatContext* _inputFormatContext;
        private unsafe AVCodecContext* _codecContext;        
        private int _videoStreamIndex;
        private AVPacket _pkt;
        private readonly object _lock = new object();
        /// <summary>
        /// Time recorded at open; packet timestamps in seconds are added to it.
        /// </summary>
        private double _initialTimestamp;
        private unsafe AVDictionary* _options;

        public RtspDemuxer(BaseProvider source) : base(source) { }

        public override void Dispose()
        {
            ReleaseFfMpeg();
        }
        
        private unsafe void ReleaseFfMpeg()
        {
            lock (_lock)
            {
                // avformat_close_input nulls _inputFormatContext through this pointer, so a second
                // release finds it zero and does nothing.
                fixed (AVFormatContext** formatContext = &_inputFormatContext)
                {
                    if ((IntPtr)_inputFormatContext != IntPtr.Zero)
                        ffmpeg.avformat_close_input(formatContext);
                }
            }
        }

        public override unsafe uint Feed()
        {
            // An open failure is logged and Feed returns 0 with _isOpened still false, so the next
            // call tries again.
            if (!_isOpened)
            {
                try
                {
                    lock (_lock)
                    {
                        MakeInit();
                        MakeOpen();

                        // Initialize packet
                        fixed (AVPacket* packet = &_pkt)
                        {
                            ffmpeg.av_init_packet(packet);
                        }
                        _isOpened = true;
                        _initialTimestamp = Timestamps.DateTimeToUnixTime(DateTime.Now.ToUniversalTime());
                    }
                }
                catch (Exception ex)
                {
                    LogSender._Log("Unable to open RTSP source: {0}", ex.Message);
                    return 0;
                }
            }
            // Held while reading, so a Dispose on another thread waits instead of closing the
            // context under av_read_frame.
            lock (_lock)
            fixed (AVPacket* packet = &_pkt)
            {
                // The read is timed. A packet that took over 15 seconds to arrive counts as a
                // stall and drops the connection, even though the read succeeded.
                var lastRead = DateTime.Now;
                if (ffmpeg.av_read_frame(_inputFormatContext, packet) < 0)
                {
                    _isOpened = false;
                    ReleaseFfMpeg();
                    throw new CoreException("RTSP stream read error");
                }
                
                if (DateTime.Now - lastRead > TimeSpan.FromSeconds(15))
                {
                    _isOpened = false;
                    ReleaseFfMpeg();
                    throw new CoreException("RTSP stream was stalled");
                }
                if (_pkt.stream_index == _videoStreamIndex)
                {
                    var sPacket = new byte[_pkt.size];
                    System.Runtime.InteropServices.Marshal.Copy((IntPtr)_pkt.data, sPacket, 0, _pkt.size);
                    // PTS is frequently zero because frames are not ordered
                    double timestamp = Math.Abs(_pkt.pts - 0.0) < 0.00001 ? _pkt.dts : _pkt.pts;
                    timestamp /= 90000.0;
                    timestamp += _initialTimestamp;
                    HandleVideoData(timestamp, (_pkt.flags & ffmpeg.AV_PKT_FLAG_KEY) != 0, sPacket);
                }
                // Packets from other streams are read and freed without being forwarded.
                ffmpeg.av_free_packet(packet);
            }
            return 0;
        }


        private void MakeInit()
        {
            ffmpeg.av_register_all();
            ffmpeg.avcodec_register_all();
            ffmpeg.avformat_network_init();
        }

        private void ThrowErrorCode(int errorCode)
        {
        }

        public override object Clone()
        {
            // The clone uses the same source but starts unopened.
            return new RtspDemuxer(Source);
        }
    }
}
