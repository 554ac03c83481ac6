// Stand-in for the DXVA2 (Windows hardware decoding) helper that Renderer calls: this machine has
// no DXVA device, so init reports it unavailable and uninit has nothing to release.
using FFmpeg.AutoGen;

namespace FFmpegHelper
{
    public static unsafe class DXVAHelper
    {
        public static int init(AVCodecContext* avctx, AVCodec* codec)
        {
            return -1;
        }

        public static void uninit(AVCodecContext* avctx)
        {
        }
    }
}
