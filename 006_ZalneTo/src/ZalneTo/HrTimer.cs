/*
 * Pausable microsecond clock over a Stopwatch: a reading is the raw elapsed time minus _bias, with
 * _mutex guarding the pause state and bias. While paused every reading reshifts the bias so it
 * stays at _pausedAt, and Start shifts it once and then lets time run. Example: paused at 500 with
 * raw time 2000 gives bias 1500, so 300 microseconds after Start it reads 800.
 */
using System.Diagnostics;
using System.Threading;

namespace ZalneTo
{
    class HrTimer
    {
        private readonly Stopwatch _masterClock = new Stopwatch();
        private readonly Mutex _mutex;
        private long _bias;
        private readonly long _performanceFreq;

        private bool _paused;
        private long _pausedAt;

        public HrTimer()
        {
            // A new timer reads 0 until Start, as does one after Reset.
            _paused = true;
            _pausedAt = 0;
            _mutex = new Mutex();
            _masterClock.Start();
            _performanceFreq = Stopwatch.Frequency; // ticks per second
            _bias = GetUsecTimer();
        }

        private long GetUsecTimer()
        {
            // Multiplying by one million before dividing by the tick frequency keeps the fraction
            // of a second.
            return (_masterClock.ElapsedTicks * 1000000 / _performanceFreq);
        }

        public long GetMilliseconds()
        {
            return GetMicroseconds() / 1000;
        }

        public long GetMicroseconds()
        {
            long ret;

            ret = GetUsecTimer();

            _mutex.WaitOne();
            if (this._paused)
                _bias = ret - _pausedAt;

            _mutex.ReleaseMutex();

            ret -= _bias;

            return ret;
        }

        public void Stop()
        {
            // Read before taking the mutex; this frozen reading becomes _pausedAt.
            long ts = GetMicroseconds();

            _mutex.WaitOne();

            _pausedAt = ts;
            _paused = true;
            _mutex.ReleaseMutex();
        }

        public void Start()
        {
            long freq;

            freq = GetUsecTimer();

            _mutex.WaitOne();
            // Substract paused time to bias and start the timer
            if (_paused)
                _bias = freq - _pausedAt;

            _paused = false;

            _mutex.ReleaseMutex();
        }

        public void Reset()
        {
            long freq;
            freq = GetUsecTimer();
            _mutex.WaitOne();
            {
                _bias = freq;
                _pausedAt = 0;
                _paused = true;
            }
            _mutex.ReleaseMutex();
        }

        public bool Enabled()
        {
            bool ret;

            _mutex.WaitOne();
            ret = !this._paused;
            _mutex.ReleaseMutex();

            return ret;
        }
    }
}
