// Stand-in for the FFmpeg.AutoGen package (which binds FFmpeg 7 only): just the members 006_ZalneTo
// calls, bound by DllImport to Debian 12's FFmpeg 5.1 (libavcodec.so.59, libavformat.so.59,
// libavutil.so.57, libswscale.so.6). Structs hold only the fields used, at the 5.1 offsets (LP64).
// Calls that 5.1 no longer has are carried out through their successors, so decoding is real.
using System;
using System.Runtime.InteropServices;

namespace FFmpeg.AutoGen
{
    public enum AVCodecID { AV_CODEC_ID_NONE = 0, AV_CODEC_ID_H264 = 27 }
    public enum AVPixelFormat { AV_PIX_FMT_NONE = -1, AV_PIX_FMT_YUV420P = 0, AV_PIX_FMT_BGR24 = 3 }
    public enum AVDiscard { AVDISCARD_NONE = -16, AVDISCARD_DEFAULT = 0 }
    public enum AVMediaType { AVMEDIA_TYPE_UNKNOWN = -1, AVMEDIA_TYPE_VIDEO = 0, AVMEDIA_TYPE_AUDIO = 1 }

    public struct AVDictionary { }
    public struct AVInputFormat { }
    public struct SwsContext { }
    public struct SwsFilter { }
    public struct AVBitStreamFilterContext { }

    public unsafe struct byte_ptrArray8
    {
        private fixed long _p[8];
        public byte* this[uint i] { get { return (byte*)_p[i]; } set { _p[i] = (long)value; } }
    }

    public unsafe struct int_array8
    {
        private fixed int _v[8];
        public int this[uint i] { get { return _v[i]; } set { _v[i] = value; } }
    }

    [StructLayout(LayoutKind.Explicit, Size = 944)]
    public unsafe struct AVCodecContext
    {
        [FieldOffset(76)] public int flags;
        [FieldOffset(80)] public int flags2;
        [FieldOffset(88)] public byte* extradata;
        [FieldOffset(96)] public int extradata_size;
        [FieldOffset(116)] public int width;
        [FieldOffset(120)] public int height;
        [FieldOffset(124)] public int coded_width;
        [FieldOffset(128)] public int coded_height;
        [FieldOffset(136)] public AVPixelFormat pix_fmt;
        [FieldOffset(504)] public int workaround_bugs;
        [FieldOffset(512)] public int error_concealment;
        [FieldOffset(620)] public int idct_algo;
        [FieldOffset(632)] public int lowres;
        [FieldOffset(636)] public int thread_count;
        [FieldOffset(684)] public AVDiscard skip_loop_filter;
        [FieldOffset(688)] public AVDiscard skip_idct;
        [FieldOffset(692)] public AVDiscard skip_frame;
    }

    [StructLayout(LayoutKind.Explicit)]
    public struct AVCodec
    {
        [FieldOffset(24)] public int capabilities;
    }

    [StructLayout(LayoutKind.Explicit, Size = 104)]
    public unsafe struct AVPacket
    {
        [FieldOffset(8)] public long pts;
        [FieldOffset(16)] public long dts;
        [FieldOffset(24)] public byte* data;
        [FieldOffset(32)] public int size;
        [FieldOffset(36)] public int stream_index;
        [FieldOffset(40)] public int flags;
    }

    [StructLayout(LayoutKind.Explicit, Size = 472)]
    public struct AVFrame
    {
        [FieldOffset(0)] public byte_ptrArray8 data;
        [FieldOffset(64)] public int_array8 linesize;
        [FieldOffset(104)] public int width;
        [FieldOffset(108)] public int height;
        [FieldOffset(116)] public int format;
    }

    /// <summary>The old picture header: the same leading data/linesize arrays as AVFrame.</summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct AVPicture
    {
        [FieldOffset(0)] public byte_ptrArray8 data;
        [FieldOffset(64)] public int_array8 linesize;
    }

    [StructLayout(LayoutKind.Explicit)]
    public unsafe struct AVFormatContext
    {
        [FieldOffset(44)] public uint nb_streams;
        [FieldOffset(48)] public AVStream** streams;
    }

    [StructLayout(LayoutKind.Explicit)]
    public unsafe struct AVStream
    {
        [FieldOffset(0)] public int index;
        [FieldOffset(208)] public AVCodecParameters* codecpar;
    }

    [StructLayout(LayoutKind.Explicit)]
    public unsafe struct AVCodecParameters
    {
        [FieldOffset(0)] public AVMediaType codec_type;
        [FieldOffset(4)] public AVCodecID codec_id;
        [FieldOffset(56)] public int width;
        [FieldOffset(60)] public int height;
    }

    public static unsafe class ffmpeg
    {
        private const string Avcodec = "libavcodec.so.59";
        private const string Avformat = "libavformat.so.59";
        private const string Avutil = "libavutil.so.57";
        private const string Swscale = "libswscale.so.6";

        public const int AV_CODEC_FLAG_EMU_EDGE = 0; // gone; the bit means nothing now
        public const int CODEC_FLAG2_FAST = 1; // AV_CODEC_FLAG2_FAST
        public const int AV_CODEC_CAP_DR1 = 1 << 1;
        public const int AV_PKT_FLAG_KEY = 1;
        public const int AV_INPUT_BUFFER_PADDING_SIZE = 64;
        public const int SWS_DIRECT_BGR = 0x8000;
        public const int AVERROR_EAGAIN = -11;
        public const int AVERROR_EOF = -0x20464F45;

        // avcodec
        [DllImport(Avcodec)] public static extern AVCodec* avcodec_find_decoder(AVCodecID id);
        [DllImport(Avcodec)] public static extern AVCodecContext* avcodec_alloc_context3(AVCodec* codec);
        [DllImport(Avcodec)] public static extern int avcodec_open2(AVCodecContext* avctx, AVCodec* codec, AVDictionary** options);
        [DllImport(Avcodec)] public static extern int avcodec_close(AVCodecContext* avctx);
        [DllImport(Avcodec)] public static extern void avcodec_free_context(AVCodecContext** avctx);
        [DllImport(Avcodec)] public static extern int avcodec_send_packet(AVCodecContext* avctx, AVPacket* avpkt);
        [DllImport(Avcodec)] public static extern int avcodec_receive_frame(AVCodecContext* avctx, AVFrame* frame);
        [DllImport(Avcodec)] public static extern void av_init_packet(AVPacket* pkt);
        [DllImport(Avcodec)] public static extern void av_packet_unref(AVPacket* pkt);
        [DllImport(Avcodec)] private static extern void* av_bsf_get_by_name(string name);
        [DllImport(Avcodec)] private static extern int av_bsf_alloc(void* filter, void** ctx);
        [DllImport(Avcodec)] private static extern void av_bsf_free(void** ctx);

        // avformat
        [DllImport(Avformat)] public static extern int avformat_network_init();
        [DllImport(Avformat)] public static extern int avformat_open_input(AVFormatContext** ps, string url, AVInputFormat* fmt, AVDictionary** options);
        [DllImport(Avformat)] public static extern int avformat_find_stream_info(AVFormatContext* ic, AVDictionary** options);
        [DllImport(Avformat)] public static extern void avformat_close_input(AVFormatContext** s);
        [DllImport(Avformat)] public static extern int av_read_frame(AVFormatContext* s, AVPacket* pkt);

        // avutil
        [DllImport(Avutil)] public static extern void* av_malloc(ulong size);
        [DllImport(Avutil)] public static extern void* av_mallocz(ulong size);
        [DllImport(Avutil)] public static extern void av_free(void* ptr);
        [DllImport(Avutil)] public static extern AVFrame* av_frame_alloc();
        [DllImport(Avutil)] public static extern void av_frame_unref(AVFrame* frame);
        [DllImport(Avutil)] public static extern int av_dict_set(AVDictionary** pm, string key, string value, int flags);
        [DllImport(Avutil)] public static extern void av_dict_free(AVDictionary** m);
        [DllImport(Avutil)] public static extern int av_image_get_buffer_size(AVPixelFormat pix_fmt, int width, int height, int align);
        [DllImport(Avutil)] public static extern int av_image_fill_arrays(byte** dst_data, int* dst_linesize, byte* src, AVPixelFormat pix_fmt, int width, int height, int align);

        // swscale
        [DllImport(Swscale)] public static extern SwsContext* sws_getContext(int srcW, int srcH, AVPixelFormat srcFormat, int dstW, int dstH, AVPixelFormat dstFormat, int flags, SwsFilter* srcFilter, SwsFilter* dstFilter, double* param);
        [DllImport(Swscale)] public static extern void sws_freeContext(SwsContext* swsContext);
        [DllImport(Swscale, EntryPoint = "sws_scale")] private static extern int sws_scale_native(SwsContext* c, byte** srcSlice, int* srcStride, int srcSliceY, int srcSliceH, byte** dst, int* dstStride);

        public static int sws_scale(SwsContext* c, byte_ptrArray8 srcSlice, int_array8 srcStride, int srcSliceY, int srcSliceH, byte_ptrArray8 dst, int_array8 dstStride)
        {
            return sws_scale_native(c, (byte**)&srcSlice, (int*)&srcStride, srcSliceY, srcSliceH, (byte**)&dst, (int*)&dstStride);
        }

        // Registration is automatic since FFmpeg 4.0; the calls are gone.
        public static void av_register_all() { }
        public static void avcodec_register_all() { }

        /// <summary>avcodec_alloc_context3 already applied the codec's defaults.</summary>
        public static int avcodec_get_context_defaults3(AVCodecContext* s, AVCodec* codec)
        {
            // Unlike FFmpeg's function, which resets every field of s to the codec's defaults,
            // this stub leaves s untouched. It only returns -1 for a null context and 0 otherwise,
            // so any settings already written to s survive the call.
            return s == null ? -1 : 0;
        }

        public static void av_free_packet(AVPacket* pkt)
        {
            av_packet_unref(pkt);
        }

        /// <summary>The old one-call decode, on send_packet + receive_frame.</summary>
        public static int avcodec_decode_video2(AVCodecContext* avctx, AVFrame* picture, int* got_picture_ptr, AVPacket* avpkt)
        {
            *got_picture_ptr = 0;
            var ret = avcodec_send_packet(avctx, avpkt);
            if (ret < 0 && ret != AVERROR_EAGAIN && ret != AVERROR_EOF)
                return ret;
            ret = avcodec_receive_frame(avctx, picture);
            if (ret == 0)
                *got_picture_ptr = 1;
            else if (ret != AVERROR_EAGAIN && ret != AVERROR_EOF)
                return ret;
            return avpkt->size;
        }

        public static int avpicture_get_size(AVPixelFormat pix_fmt, int width, int height)
        {
            return av_image_get_buffer_size(pix_fmt, width, height, 1);
        }

        public static int avpicture_fill(AVPicture* picture, byte* ptr, AVPixelFormat pix_fmt, int width, int height)
        {
            return av_image_fill_arrays((byte**)&picture->data, (int*)&picture->linesize, ptr, pix_fmt, width, height, 1);
        }

        /// <summary>An AVBSFContext of the named filter stands for the old filter context.</summary>
        public static AVBitStreamFilterContext* av_bitstream_filter_init(string name)
        {
            void* ctx = null;
            var filter = av_bsf_get_by_name(name);
            if (filter == null || av_bsf_alloc(filter, &ctx) < 0)
                return null;
            return (AVBitStreamFilterContext*)ctx;
        }

        public static void av_bitstream_filter_close(AVBitStreamFilterContext* bsf)
        {
            var ctx = (void*)bsf;
            av_bsf_free(&ctx);
        }
    }
}
