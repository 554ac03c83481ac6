using System;
using System.Diagnostics;

namespace ZalneTo
{
    /// <summary>
    ///     Simple wrapper over system time for high-resolution stuff
    ///     autoinited to set the current time on start plus monotonic timer since system startup
    /// </summary>
    public class Timestamps
    {
	    private static Timestamps _instance;
	    public static Timestamps Instance()
	    {
		    // Creates the shared instance once under a static lock; later calls return the same
		    // clock.
		    lock (MasterTimeLock)
		    {
				if (_instance == null)
					_instance = new Timestamps();
		    }
		    return _instance;
	    }

	    private readonly double    _biasRtcTimestamp;      // rtc bias in seconds
	    private readonly double    _biasRtcTimestampUtc;   // rtc UTC bias in seconds
	    private readonly object     _lock = new object();
	    private readonly Stopwatch _masterClock;
	    public Timestamps()
        {
	        lock (_lock)
	        {
		        _masterClock = new Stopwatch();
		        _masterClock.Start();
		        DateTime date = DateTime.Now;
		        // Stored in milliseconds, from the local wall clock read at construction.
		        _biasRtcTimestamp = DateTimeToUnixTime(date) * 1000.0; // in milliseconds
		        _biasRtcTimestampUtc = DateTimeToUnixTime(date.ToUniversalTime()) * 1000.0;
	        }
	    }

		/// <summary>
		/// Convert a datetime to UNIX time format
		/// </summary>
		/// <param name="datetime"></param>
		/// <returns>UNIX timestamp in float with miliseconds</returns>
		public static double DateTimeToUnixTime(DateTime datetime)
		{
			// The epoch value has Kind Unspecified, so the result follows whichever zone the
			// argument is in.
			DateTime dt00 = new DateTime(1970, 1, 1, 0, 0, 0, 0);
			TimeSpan ts = (datetime - dt00);
			return ts.TotalMilliseconds / 1000;
		}

		/// <summary>
		/// Convert UNIX time to a datetime
		/// </summary>
		/// <param name="timestamp"></param>
		/// <returns>DateTime </returns>
		public static DateTime UnixTimeToDateTime(double timestamp)
		{
			DateTime dt00 = new DateTime(1970, 1, 1, 0, 0, 0, 0);
			return dt00.AddSeconds(timestamp);
		}

		public double GetRtcTimestamp() // apply correction to system time
        {
	        lock (_lock)
	        {
		        // Bias plus elapsed milliseconds, times 1000, gives microseconds.
		        return (_biasRtcTimestamp + _masterClock.ElapsedMilliseconds) * 1000.0;
	        }
        }

        public double GetRtcTimestampUtc() // apply correction to UTC time
        {
	        lock (_lock)
	        {
	        return (_biasRtcTimestampUtc + _masterClock.ElapsedMilliseconds) * 1000.0;
	        }
        }

        /// <summary>
        ///  Current time in whole milliseconds
        /// </summary>
        /// <returns>Milliseconds since the UNIX epoch</returns>
        public UInt64 GetMillisecondsUint()
        {
	        // Truncates the fractional part.
	        return (UInt64) GetMilliseconds();
        }

        public double GetMilliseconds()
        {
	        return GetRtcTimestamp() / 1000.0;
        }
        
        public void Start()
        {
	        _masterClock.Start();
        }
        
        public void Stop()
        {
	        _masterClock.Stop();
        }
        
        public bool IsStopped()
        {
	        return !_masterClock.IsRunning;
        }

		private static readonly object MasterTimeLock = new object();
    }
}
