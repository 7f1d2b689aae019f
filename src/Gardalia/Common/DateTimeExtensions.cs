using System;

namespace Gardalia.Common
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Whole seconds from the time to now; negative for a time still to come.
        /// </summary>
        public static long SecondsUntilNow(this DateTime time)
        {
            return (long)(DateTime.Now - time).TotalSeconds;
        }
    }
}
