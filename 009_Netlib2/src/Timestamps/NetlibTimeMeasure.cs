/*
 * Times intervals against a stopwatch started at construction. Stop measures from the last Start,
 * or from the previous Stop, and keeps the minimum, the maximum and a running total that Log
 * divides by the number of Stop calls.
 */
using System;
using System.Diagnostics;

namespace Netlib2.Timestamps
{
    public class NetlibTimeMeasure
    {
        private readonly string _name;
        /// <summary>
        /// Counts the Stop calls, so the average in Log is total/stops.
        /// </summary>
        private ulong _count = 0;
        readonly Stopwatch _timer = new Stopwatch();
        /// <summary>
        /// Starts very large so that the first delta always replaces it.
        /// </summary>
        private TimeSpan _min = TimeSpan.FromDays(9999);
        private TimeSpan _max = TimeSpan.FromMilliseconds(0);
        private TimeSpan _avg = TimeSpan.FromMilliseconds(0);
        private TimeSpan _previous = TimeSpan.FromMilliseconds(0);

        public NetlibTimeMeasure(string name)
        {
            _name = name;
            _timer.Start();
        }

        public void Start()
        {
            _previous = _timer.Elapsed;
        }

        public void Stop()
        {
            TimeSpan current = _timer.Elapsed;
            TimeSpan delta = current - _previous;
            _previous = current;
            if (delta < _min)
            {
                _min = delta;
            }
            if (delta > _max)
            {
                _max = delta;
            }
            _avg += delta;
            _count++;
        }

        public void Log()
        {
            // Before any Stop, _count is 0, so the double division prints NaN for the average and
            // min still shows its initial value.
            Console.WriteLine("I MEASURE2001 Periods for {0}: min {1} ms / max {2} ms / avg {3} ms", _name, _min.TotalMilliseconds, _max.TotalMilliseconds, _avg.TotalMilliseconds/_count);
        }
    }
}
