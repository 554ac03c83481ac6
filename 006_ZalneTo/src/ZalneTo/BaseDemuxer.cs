using System;

namespace ZalneTo
{
    /// <summary>
    /// Base class for classes that demux containers. Handles at least these delegates:
    /// <list type="">
    /// <item><description>OnVideoInit</description></item>
    /// <item><description>OnAudioInit</description></item>
    /// <item><description>OnVideoData</description></item>
    /// <item><description>OnAudioData</description></item>
    /// </list>
    /// </summary>
    public abstract class BaseDemuxer : ICloneable, IDisposable
    {
        /// <summary>
        /// The provider can be swapped with SetProvider, which Feed.Clone relies on to bind a
        /// cloned demuxer to its cloned source.
        /// </summary>
        protected BaseProvider Source;

        public delegate void DlgAudioData(double timestamp, bool isKeyFrame, byte[] data);
        public delegate void DlgAudioInit(byte[] extraData);
        public delegate void DlgVideoData(double timestamp, bool isKeyFrame, byte[] data);
        public delegate void DlgVideoInit(byte[] extraData, int width, int height);
        /// <summary>
        /// These are public fields, not events, so assigning one replaces any earlier handler.
        /// </summary>
        public DlgAudioInit HandleAudioInit;
        public DlgVideoInit HandleVideoInit;
        public DlgAudioData HandleAudioData;
        public DlgVideoData HandleVideoData;

        protected BaseDemuxer(BaseProvider source)
        {
            Source = source;
        }

        public void SetProvider(BaseProvider source)
        {
            Source = source;
        }
        public abstract void Dispose();

        /// <summary>
        /// Performs one step of feeding&demuxing cycle. Depending on particual demuxer might:
        /// <list type="">
        /// <item><description> result in generating a data (audio or video) packet</description></item>
        /// <item><description> result in updating internal state of the managed stream</description></item>
        /// </list>
        ///
        /// It is advisible to check managed stream state constantly in between the calls to
        /// <c>Feed()</c>
        /// </summary>
        /// <returns> Count of frames fed</returns>
        public abstract uint Feed();
        public abstract object Clone();
    }
}
