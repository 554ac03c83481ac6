using FFmpeg.AutoGen;

namespace ZalneTo
{
    partial class RtspDemuxer
    {
        /// <summary>
        /// Opens the RTSP input over TCP and picks its first video stream. A failure leaves the
        /// demuxer closed, so the next Feed tries again.
        /// </summary>
        private unsafe void MakeOpen()
        {
            int result;
            // CreateFeed takes the scheme in any case; FFmpeg knows it only in lower case.
            var uri = "rtsp" + Source.GetUri().Substring(4);
            fixed (AVDictionary** options = &_options)
            fixed (AVFormatContext** formatContext = &_inputFormatContext)
            {
                ffmpeg.av_dict_set(options, "rtsp_transport", "tcp", 0);
                ffmpeg.av_dict_set(options, "timeout", "15000000", 0);
                result = ffmpeg.avformat_open_input(formatContext, uri, null, options);
                ffmpeg.av_dict_free(options);
            }
            if (result < 0)
                throw new CoreException(string.Format("E RTSP0101 Unable to open input (code {0})", result));

            result = ffmpeg.avformat_find_stream_info(_inputFormatContext, null);
            _videoStreamIndex = -1;
            for (var i = 0; result >= 0 && i < _inputFormatContext->nb_streams && _videoStreamIndex < 0; i++)
                if (_inputFormatContext->streams[i]->codecpar->codec_type == AVMediaType.AVMEDIA_TYPE_VIDEO)
                    _videoStreamIndex = i;
            if (_videoStreamIndex < 0)
            {
                ReleaseFfMpeg();
                throw new CoreException(string.Format("E RTSP0102 No video stream found (code {0})", result));
            }
        }
    }
}
