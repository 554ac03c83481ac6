/*
 * Collects the minimum, maximum and mean of millisecond intervals. Each Stop measures the time
 * since the last Start or Stop, so back-to-back Stops time consecutive periods.
 */
namespace ZalneTo
{
	public class TimeMeasure
	{
		private readonly string _name;
		private readonly HrTimer _timer;
		private long _min;
		private long _max;
		private long _avg;
		private long _count;
		private long _previous;
		
		public TimeMeasure(string name)
		{
			_name = name;
			_min = 9999999999999999;
			_max = 0;
			_avg = 0;
			_count = 0;
			_previous = 0;
			_timer = new HrTimer();
			_timer.Start();
		}

        public void Start()
		{
			_previous = _timer.GetMilliseconds();
        }

		public void Stop()
		{
			var current = _timer.GetMilliseconds();
			var period = current - _previous;
			_previous = current;
			if (period < _min)
				_min = period;
			if (period > _max)
				_max = period;
			_avg += period;
			_count++;
		}

        public void Log()
		{   // for debug output
			// _avg holds the sum of periods. Dividing by at least 1 avoids a zero count, and with
			// no Stop the minimum shows its large starting value.
			LogSender._Log("I MEASURE2001 Periods for {0}: min {1} / max {2} / avg {3}", _name, _min, _max, _avg/System.Math.Max(_count, 1));
		}
	}

}
