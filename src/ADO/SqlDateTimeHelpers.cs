/*
 * The limits of the SQL Server date and time types, which stand for DateTime.MinValue and
 * DateTime.MaxValue of DataGate when values cross between the two.
 */
using System;

namespace CYRIVO.DataGate.ADO
{
    internal static class SqlDateTimeHelpers
    {
        /// <summary>The largest value of the SQL date type, 9999-12-31.</summary>
        public static DateTime MaxDate { get; } = new DateTime(9999, 12, 31);

        /// <summary>The smallest value of the SQL date type, 0001-01-01.</summary>
        public static DateTime MinDate { get; } = new DateTime(1, 1, 1);

        /// <summary>
        /// One tick of the column's scale: scale 7 is 1 tick (100 ns), scale 0 is one second.
        /// </summary>
        private static long GetScaleTicks(byte scale)
        {
            long ticks = 1;
            for (int i = scale; i < 7; i++)
                ticks *= 10;
            return ticks;
        }

        /// <summary>
        /// The largest time the column holds: 23:59:59 at scale 0, 23:59:59.9999999 at scale 7.
        /// </summary>
        public static TimeSpan GetMaxTime(SqlTimeColAttr attr)
        {
            return new TimeSpan(TimeSpan.TicksPerDay - GetScaleTicks(attr.Scale));
        }

        /// <summary>
        /// The largest datetime2 the column holds: 9999-12-31 plus the largest time of its scale.
        /// </summary>
        public static DateTime GetMaxTimestamp(SqlDateTime2ColAttr attr)
        {
            return MaxDate + new TimeSpan(TimeSpan.TicksPerDay - GetScaleTicks(attr.Scale));
        }
    }
}
