using ZalneTo;
using System;

namespace ZalneTo
{
    /// <summary>
    /// The feed abstracts away the origin of the stream. It takes the source that provides the byte stream and plugs
    /// it to the demuxer that demultiplexes the stream into video and audio tracks
    /// </summary>
    class Feed : IDisposable
    {
        private readonly PlaybackSource _sourceType;
        private BaseProvider _source;
        private BaseDemuxer _demuxer;

        public Feed(PlaybackSource sourceType, BaseProvider source, BaseDemuxer demuxer)
        {
            _sourceType = sourceType;
            _source = source;
            _demuxer = demuxer;
        }

        public void Dispose()
        {
            // Disposes both the source and the demuxer it was given, so the Feed owns them and
            // callers must not dispose them separately.
            LogSender._Log("I FEED2002 CFeed::~dtor() called for instance {0}", GetHashCode());
            if (_source != null)
            {
                _source.Dispose();
                _source = null;
            }

            if (_demuxer != null)
            {
                _demuxer.Dispose();
                _demuxer = null;
            }
        }

        public Feed Clone()
        { 
            // The clone gets an independent source and demuxer pair; the demuxer is rebound to the
            // new source so it does not keep reading the old one.
            var source = (BaseProvider)_source.Clone();
            var demuxer = (BaseDemuxer)_demuxer.Clone();
            demuxer.SetProvider(source);
            return new Feed(_sourceType, source, demuxer);
        }

        /// <summary>
        /// Provides access to managed feed
        /// </summary>
        public BaseProvider Source()
        {
            return _source;
        }

        public BaseDemuxer Demuxer()
        {
            return _demuxer;
        }

        public PlaybackSource GetSourceType()
        {
            return _sourceType;
        }
    }
}
