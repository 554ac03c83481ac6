/*
 * Splits a stream of framed tags into stream setup and media units. Each Feed call reads one
 * frame: a big-endian 0xFEED5EED marker, the protobuf header size, the payload size, the protobuf
 * Tag, then the payload. Stream tags can supply the picture size. ES tags record the codec and
 * stream index for audio or video and raise the init handlers. Unit tags are routed by stream
 * index to the audio or video data handler. A picture size found in stream metadata is kept in
 * preference to the size given in ES info.
 */
namespace ZalneTo
{
	using System;
	using System.IO;
	using System.Net;
	using Newtonsoft.Json.Linq;
	using ProtoBuf;
	using spif;

	public class Spif2Demuxer : BaseDemuxer
	{
		/// <summary>
		/// Header and payload of the frame last read by TagFeed.
		/// </summary>
		private Tag _tag;
		private byte[] _tagData;
		private uint _tagDataSize;
		private uint _protobufSize;

		private byte[] _videoExtraData;
		/// <summary>
		/// Stream indexes stay -1 until the matching ES tag arrives; units are dispatched only once
		/// at least one of them is set.
		/// </summary>
		private int _esVideoIdx;
		private int _esAudioIdx;
		private int _videoCodec;
		private int _audioCodec;
		private int _audioSamplerate;
		private int _videoWidth;
		private int _videoHeight;
		/// <summary>
		/// Unit timestamp in 90 kHz ticks; Feed divides it by 90000, so 180000 becomes 2.0 seconds.
		/// </summary>
		private ulong _pts;

		/// <summary>
		/// Reads up to this size are done with one Feed call on the source; larger reads are split
		/// into chunks of this size.
		/// </summary>
		private const int ReadChunkSize = 65536;

		public Spif2Demuxer(BaseProvider source) : base(source)
		{
			_esVideoIdx = _esAudioIdx = -1; // not initialized, unknown by default
			_audioSamplerate = -1;
			_videoWidth = _videoHeight = -1;
			_tagDataSize = 0;
		}

		public override void Dispose()
		{
			LogSender._Log("I SPIF2902 CSPIF2Demuxer::~dtor() called for instance {0}", this.GetHashCode());
			Source?.Close();
		}

		public override object Clone()
		{
			// The clone wraps the same provider object but starts with fresh parse state.
			return new Spif2Demuxer((BaseProvider) Source);
		}

		private bool MatchUint32(uint data)
		{
			return GetUint32() == data;
		}

		/// <summary>
		/// Reads exactly four bytes and converts them from network (big-endian) order, so the bytes
		/// FE ED 5E ED give 0xFEED5EED; a short read throws.
		/// </summary>
		private uint GetUint32()
		{
			var buff = new byte[4];
			int res;
			res = Source.Feed(buff);
			if (res != 4)
				throw new CoreException("E SPIF0103 Unable to feed requested data from source stream");
			return (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buff, 0));
		}

		private byte[] GetData(int len)
		{
			// Negative lengths are rejected before anything is read.
			if (len < 0)
				throw new CoreException("E SPIF0107 Requested data size is out of range");
			int res;
			if (len <= ReadChunkSize)
			{
				var buff = new byte[len];
				res = Source.Feed(buff);
				if (res != len)
					throw new CoreException("E SPIF0105 Unable to feed requested data from source stream");
				return buff;
			}
			// grow the result only as data actually arrives from the source
			using (var data = new MemoryStream())
			{
				var chunk = new byte[ReadChunkSize];
				while (data.Length < len)
				{
					// A 150000-byte request is read as 65536, 65536 and 18928 bytes; the shared
					// chunk buffer is reused for full chunks because MemoryStream.Write copies it,
					// and any short read throws.
					int part = (int)Math.Min(ReadChunkSize, len - data.Length);
					var buff = part == chunk.Length ? chunk : new byte[part];
					res = Source.Feed(buff);
					if (res != part)
						throw new CoreException("E SPIF0105 Unable to feed requested data from source stream");
					data.Write(buff, 0, part);
				}
				return data.ToArray();
			}
		}

		// get data object
		private T Deserialize<T>(byte[] buff)
		{
			using (var istream = new MemoryStream(buff))
			{
				return Serializer.Deserialize<T>(istream);
			}
		}

		/// <summary>
		/// Returns false when the marker does not match; short reads throw from GetUint32 or
		/// GetData instead. The reads must follow the frame layout, with the header before the
		/// payload.
		/// </summary>
		private bool TagFeed()
		{
			if (!MatchUint32(0xFEED5EEDu))
				return false;

			_protobufSize = GetUint32();
			_tagDataSize = GetUint32();
			var protoData = GetData((int) _protobufSize);
			if (protoData == null)
				return false;
			_tag = Deserialize<Tag>(protoData);
			// A zero payload size skips the payload read.
			if (_tagDataSize != 0)
			{
				_tagData = GetData((int)_tagDataSize);
				if (_tagData == null)
					return false;
			}
			return true;
		}

		/// <summary>
		/// For audio, info is parsed for a sampleRate field, which stays -1 if it is missing or
		/// malformed. For video, info supplies width, height and decoderConfig, and the video init
		/// handler is raised even when that JSON fails to parse.
		/// </summary>
		private void ParseEsTag()
		{
            LogSender._Log("I SPIF0101 Parse ES tag with es type {0}", (int) _tag.es.estype);
			if (_tag.es.estype == ESType.AVAUDIO)
			{
				LogSender._Log("I0110 Audio elementary stream");
				_audioCodec = _tag.es.escodec;
				_esAudioIdx = _tag.es.esno;
				
				string info = _tag.es.info;
				
				try  // parse audio sample rate, not used now, but useful
				{
					_audioSamplerate = -1;
					JObject jinfo = JObject.Parse(info);
					_audioSamplerate = int.Parse(jinfo["sampleRate"].ToString());
				}
				catch (Exception)
				{
				}
				// print values
				LogSender._Log("I0156 Audio ES stream info: idx={0}, codec={1}, sample rate={2}", _esAudioIdx, _audioCodec, _audioSamplerate);
				
                HandleAudioInit?.Invoke(null);
			}
            if (_tag.es.estype == ESType.AVVIDEO)
            {
                LogSender._Log("I SPIF0145 Video elementary stream");
                _videoCodec = _tag.es.escodec;
                _esVideoIdx = _tag.es.esno;

                string info = _tag.es.info;

                try    
                {
	                JObject jinfo = JObject.Parse(info);
	                // Only fills the picture size if ParseStreamTag has not already set both
	                // values.
	                if (_videoHeight < 0 || _videoWidth < 0)
	                {   // should be already found in the container metadata (parseStreamTag), but anyway
		                try
		                {
			                _videoWidth = int.Parse(jinfo["width"].ToString());
			                _videoHeight = int.Parse(jinfo["height"].ToString());
		                }
		                catch (Exception tries_ex)
		                {
			                LogSender._Log("I SPIF0175 No width and height data fount in ES info ({0})", tries_ex.Message);
		                }
	                }

	                string decoderConfig = jinfo["decoderConfig"].ToString();
	                if (decoderConfig != "")
	                {
		                LogSender._Log("I0159 Video extra data: {0}", decoderConfig);
		                // Only a decoderConfig with this 15-character prefix is decoded; the rest
		                // of it is base64 extra data that is handed to HandleVideoInit.
		                if (decoderConfig.StartsWith("binary-dataXXX:"))
		                {
			                _videoExtraData = Convert.FromBase64String(decoderConfig.Substring(15));
			                LogSender._Log("I0160 Video extra data size: {0}", _videoExtraData.Length);
		                }
	                }
                }
                catch (Exception tries_ex)
                {
	                LogSender._Log("I0169 Exception in ES parsing: {0}", tries_ex.Message);
                }
                LogSender._Log("I0120 Video ES stream info: idx={0}, codec={1}, width={2}, height={3}", 
					_esVideoIdx, _videoCodec, _videoWidth, _videoHeight);
                
                    
                HandleVideoInit?.Invoke(_videoExtraData, _videoWidth, _videoHeight);
            }
        }

        void ParseStreamTag()
        {
	        // Parsed outside the try, so malformed stream info JSON throws out of Feed.
	        JObject jinfo = JObject.Parse(_tag.stream.info);
	        if (_videoWidth < 0 || _videoHeight < 0)
	        {   // warn: experimental code
		        try
		        {
                    // the metadata section is appearing everywhere (http/tcp/file)
			        JToken j = jinfo["metadata"];
			        if (j != null)
			        {
				        _videoWidth = (int)j["width"];
				        _videoHeight = (int)j["height"];
			        }
                }
                catch (Exception tries_ex)
		        {
			        LogSender._Log("Unable to fetch picture size from the stream metadata: {0}", tries_ex.Message);
                }
		        
	        }
        }

        /// <summary>
        /// Returns 0 when the marker is missing, otherwise the header plus payload byte count, not
        /// counting the 12 framing bytes.
        /// </summary>
        public override UInt32 Feed()
		{
			if (!TagFeed())
				return 0;

			if (_tag.type == TagType.STREAM)
			{ // service data tag
				ParseStreamTag();
			} else if (_tag.type == TagType.ESES)
			{
				ParseEsTag();
            }
            else if (_tag.type == TagType.UNIT)  // AU unit
				
			{ // data tag
				_pts = _tag.unit.pts;

				// check if ES streams have been inited
				if (_esVideoIdx != -1 || _esAudioIdx != -1)
				{
					// send data NAL unit
					double timestamp = _pts;
					timestamp /= 90000.0;  // move to seconds
					// A unit whose index matches neither known stream is dropped.
					if (_tag.unit.esno == _esAudioIdx)
						HandleAudioData?.Invoke(timestamp, _tag.unit.rap, _tagData);
					if (_tag.unit.esno == _esVideoIdx)
						HandleVideoData?.Invoke(timestamp, _tag.unit.rap, _tagData);   // return 1 packet without push back
				}
			}

			return _tagDataSize + _protobufSize;
		}
	}
}
