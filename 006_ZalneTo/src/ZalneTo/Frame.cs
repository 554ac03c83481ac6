/*
 * Mutable holder for one demuxed frame: its kind (audio, video or other), payload, codec extra
 * data, picture size, its own timestamp plus those of its key frame and the previous frame, a
 * key-frame flag, a loader id and a playback source. The constructor sets only the kind, key-frame
 * data, timestamp and optional extra data; width and height start at zero, the payload at null,
 * and the remaining fields at their type defaults. Set overwrites every field from another frame
 * and returns this for chaining.
 */
using System;

namespace ZalneTo
{
    public class Frame
    {
        public enum FrameType { Audio, Video, Other };

        private FrameType _type;
        private int _width;
        private int _height;
        private bool _isKeyFrame;
        private double _timestamp;
        private double _keyFrameTimestamp;
        private double _previousFrameTimestamp;
        private Byte[] _data;
        private Byte[] _extraData;

        private int _loaderId;

        private PlaybackSource _frameSource;

        public Frame(FrameType type, bool isKeyFrame, double keyFrameTimestamp, double timestamp, byte[] extraData)
        {
            _type = type;
            _timestamp = timestamp;
            _isKeyFrame = isKeyFrame;
            _keyFrameTimestamp = keyFrameTimestamp;
            _data = null;
            _extraData = null;
            _width = _height = 0;

            // Skipping null leaves extra data null, which GetExtraSize reports as 0.
            if (extraData != null)
                SetExtraData(extraData);
        }

        /// <summary>
        /// Arrays are assigned by reference, so both frames then share the same payload and extra
        /// data buffers.
        /// </summary>
        public Frame Set(Frame frame)
        {
            // Calls the hiding GetType below, so this copies the FrameType rather than the runtime
            // System.Type.
            _type = frame.GetType();
            SetWidth(frame.GetWidth());
            SetHeight(frame.GetHeight());
            SetData(frame.GetData());
            SetExtraData(frame.GetExtraData());
            SetTimestamp(frame.GetTimestamp());
            SetPreviousFrameTimestamp(frame.GetPreviousFrameTimestamp());
            SetKeyframeFlag(frame.GetKeyframeFlag());
            SetKeyframeTimestamp(frame.GetKeyframeTimestamp());
            SetLoaderId(frame.GetLoaderId());
            SetFrameSource(frame.GetFrameSource());
            return this;
        }

        public int GetWidth()
        {
            return _width;
        }

        public void SetWidth(int width)
        {
            _width = width;
        }

        public int GetHeight()
        {
            return _height;
        }

        public void SetHeight(int height)
        {
            _height = height;
        }

        public void SetData(Byte[] data)
        {
            _data = data;
        }

        public void SetExtraData(Byte[] extraData)
        {
            _extraData = extraData;
        }

        public void SetTimestamp(double timestamp)
        {
            _timestamp = timestamp;
        }

        public void SetPreviousFrameTimestamp(double timestamp)
        {
            _previousFrameTimestamp = timestamp;
        }

        public void SetKeyframeFlag(bool isKeyFrame)
        {
            _isKeyFrame = isKeyFrame;
        }

        public void SetKeyframeTimestamp(double timestamp)
        {
            _keyFrameTimestamp = timestamp;
        }

        public void SetLoaderId(int loaderId)
        {
            _loaderId = loaderId;
        }

        public void SetFrameSource(PlaybackSource frameSource)
        {
            _frameSource = frameSource;
        }

        public Byte[] GetData()
        {
            return _data;
        }

        /// <summary>
        /// Reads the payload array's length directly, so a payload must have been set first; unlike
        /// GetExtraSize it has no null fallback.
        /// </summary>
        public int GetDataSize()
        {
            return _data.Length;
        }

        public Byte[] GetExtraData()
        {
            return _extraData;
        }

        public int GetExtraSize()
        {
            return _extraData?.Length ?? 0;
        }

        /// <summary>
        /// The new modifier hides object.GetType; a call through an object-typed reference still
        /// returns the runtime System.Type.
        /// </summary>
        public new FrameType GetType()
        {
            return _type;
        }

        public double GetTimestamp()
        {
            return _timestamp;
        }

        public Boolean GetKeyframeFlag()
        {
            return _isKeyFrame;
        }

        public double GetKeyframeTimestamp()
        {
            return _keyFrameTimestamp;
        }

        public double GetPreviousFrameTimestamp()
        {
            return _previousFrameTimestamp;
        }

        public int GetLoaderId()
        {
            return _loaderId;
        }

        public PlaybackSource GetFrameSource()
        {
            return _frameSource;
        }
    }
}
