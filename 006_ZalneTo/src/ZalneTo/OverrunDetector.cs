/*
 * Counts consecutive Tick calls that come closer together than a millisecond threshold, and logs a
 * CPU overrun warning once that run exceeds the logging threshold. The first Tick only starts the
 * timer. A gap at or above the threshold resets the count, and so does each warning.
 */
using System;

namespace ZalneTo
{
    class OverrunDetector
    {
        private readonly int _millisecondsThreshold;
        private readonly int _loggingThreshold;
        private readonly HrTimer _timer;
        private readonly string _endpointName;

        private int _thresholdCounter;
        private ulong _previousTimestamp;

        public OverrunDetector(string endpointName, int millisecondsThreshold, int loggingThreshold)
        {
            _previousTimestamp = 0;
            _thresholdCounter = 0;
            _millisecondsThreshold = millisecondsThreshold;
            _loggingThreshold = loggingThreshold;
            _endpointName = endpointName;
            _timer = new HrTimer();
        }

        public void Tick()
        {
            if(!_timer.Enabled())
            {
                _timer.Start();
                _previousTimestamp = (ulong)_timer.GetMilliseconds();
                return;
            }

            Int64 timestamp = _timer.GetMilliseconds();
            long msDelta = timestamp - (long)_previousTimestamp;
            _previousTimestamp = (ulong)timestamp;

            // Example: with threshold 10 ms and logging threshold 5, six ticks 3 ms apart reach a
            // count of 6 and log; a negative delta turns huge as ulong and resets the count.
            if ((ulong)msDelta < (ulong)_millisecondsThreshold)
            {
                ++_thresholdCounter;
            } else
            {
                _thresholdCounter = 0;
            }

            if(_thresholdCounter > _loggingThreshold)
            {
                LogSender._Log("A OCPU1001 CPU overrun in '{0}': {1} ticks with interval lower than {2} ms", _endpointName, _thresholdCounter, _millisecondsThreshold);
                _thresholdCounter = 0;
            }

        }
    }
}
