using System;
using System.Collections.Generic;
using ZalneTo;

namespace utils
{
    public static class Extensions
    {
        /// <summary>
        /// Unix seconds to a DateTime on the UTC clock, as ZalneTo's Timestamps does it.
        /// </summary>
        public static DateTime UnixTimeToDateTime(this double timestamp) => Timestamps.UnixTimeToDateTime(timestamp);

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }
}
