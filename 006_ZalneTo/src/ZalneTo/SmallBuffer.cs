/*
 * A bounded queue sits between a producer calling Push and a thread calling Feed, which hands the
 * oldest frame to the wrapped consumer. Push stores a new Frame filled by Set from the argument,
 * and answers Retry when maxFrames are already queued. Feed removes a frame under the lock but
 * pushes it outside the lock, so producers are not blocked while the consumer retries.
 */
using System;
using System.Collections.Generic;

namespace ZalneTo
{
    class SmallBuffer : IBaseConsumer, IDisposable
    {
        private List<Frame> _frames = new List<Frame>();
        private readonly int _maxFrames;
        private readonly IBaseConsumer _consumer;
        private readonly object _lock = new object();

        public SmallBuffer (IBaseConsumer consumer, int maxFrames)
        {
            lock (_lock)
            {
                _consumer = consumer;
                _maxFrames = maxFrames;
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _frames = null;
            }
        }

        public void Flush()
        {
            _consumer?.Flush();
            lock (_lock)
            {
                // The null check lets Flush run after Dispose.
                _frames?.Clear();
            }
        }

        public PushResult Push(Frame frame)
        {
            PushResult retVal = PushResult.Ok;
            lock (_lock)
            {
                // With maxFrames of 0, every push is refused.
                if (_frames.Count >= _maxFrames)
                {
                    LogSender._Log(string.Format("SmallBuffer overflow. {0} filled.", _maxFrames));
                    retVal = PushResult.Retry;
                }
                else
                {
                    // The queued Frame is a separate object filled by Set, not the caller's
                    // instance.
                    var frm = new Frame(Frame.FrameType.Other, false, 0, 0, null);
                    frm.Set(frame);
                    _frames.Add(frm);
                }
            }
            return retVal;
        }

        public void Feed()
        {
            Frame frame = null;
            lock (_lock)
            {
                if (_frames.Count > 0)
                {
                    frame = _frames[0];
                    _frames.RemoveAt(0);
                }
            }
            if (frame != null)
            {
                var retVal = PushResult.Retry;
                // Loops until the consumer stops answering Retry, sleeping Loader.SleepTick
                // between tries. The frame is already out of the queue, so this blocks the Feed
                // thread rather than requeueing the frame.
                while (retVal == PushResult.Retry)
                {
                    retVal = _consumer.Push(frame);
                    if (retVal == PushResult.Retry)
                        System.Threading.Thread.Sleep(Loader.SleepTick);
                }
            }
        }
    }
}
