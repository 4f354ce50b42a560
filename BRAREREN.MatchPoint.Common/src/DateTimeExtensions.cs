using System;

namespace BRAREREN.MatchPoint.Common
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Drops the fraction of a second, keeping the kind.
        /// </summary>
        public static DateTime TrimToSecond(this DateTime dateTime)
        {
            return new DateTime(dateTime.Ticks - dateTime.Ticks % TimeSpan.TicksPerSecond, dateTime.Kind);
        }
    }
}
