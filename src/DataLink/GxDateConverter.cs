/*
 * Turns an integer day number into a DateTime. Numbers past the reform threshold first gain eleven
 * days and a century/400-year leap correction. The count is then split into 1461-day four-year
 * cycles. Two cumulative tables are walked in turn: the first finds the year inside the cycle, and
 * the second finds the month and day.
 */
namespace CYRIVO.DataGate.DataLink
{
    using System;

    internal static class GxDateConverter
    {
        private const int ReformJulianDayNumber = 2361221;
        private const int ReformDays = 11;
        private const int DayNumber16010101 = 2305824;
        private const int DayNumber17010101 = 2342349;
        private const int JulianReferenceYear = -4713;

        public static DateTime ToDateTime(this int julianDayNumber)
        {
            int cLeapAdj = 0;

            // Add the days dropped by the Gregorian reformation
            if (julianDayNumber > ReformJulianDayNumber) {
                julianDayNumber += ReformDays; // 11 days 
                // Whole 36524-day spans past DayNumber17010101, less whole 146097-day spans past
                // DayNumber16010101; this first estimate only shifts the day count before the
                // cycle split.
                cLeapAdj =
                    (julianDayNumber - DayNumber17010101) // Century LYs
                        /
                    36524 -
                    (julianDayNumber - DayNumber16010101) // 400-year LYs
                        /
                    146097;
            }
            // The number of LY4's since the start of the Julian calendar
            int year = ((julianDayNumber + cLeapAdj) / 1461)
                *
                4 // Compute leapyears
                       +
                       JulianReferenceYear;
            // Results at or above zero move up by one; -4713 plus a multiple of 4 is always odd,
            // so a computed 3 becomes 4.
            if (year >= 0) year++;
            if (cLeapAdj != 0) {
                // Recomputed from the year estimate, for example year 2001 gives 300/100 - 400/400
                // = 2.
                cLeapAdj = (year - 1701) / 100 - (year - 1601)/400;
            }
            // The +1 makes the day within the cycle 1-based, so the table searches below can
            // compare with <= and >=.
            int dayOfYear = (julianDayNumber + cLeapAdj) % 1461 + 1;
            int leapIndex = 1;
            DateTime gregorianReformationDate = new DateTime(1752, 9, 2);
            if (year > gregorianReformationDate.Year && year%100 == 0 && year%400 != 0) leapIndex = 0;

            int iLY4 = 1;
            // For example, day 400 with leapIndex 1 stops at iLY4 2 (731 >= 400), so the year
            // gains 1 and the day becomes 400 - 366 = 34.
            for (; iLY4 < 5; iLY4++) {
                if (s_daysIn4Years[leapIndex][iLY4] >= dayOfYear) break;
            }
            year = year + (iLY4 - 1);
            dayOfYear = dayOfYear - s_daysIn4Years[leapIndex][iLY4-1];
            // Century non-leap years (we use 4-year LYs which is my choice but the year 2100 is not a leapyear)
            if (iLY4 > 1) leapIndex = 0;
            if (year >= 0 && year <= 2) year++; // Year 0 is a leapyear
            int month = 1;
            // Continuing, day 34 in a common year stops at month 2 (34 <= 59), and 34 - 31 leaves
            // day 3.
            for (; month < 13; month++) {
                if (dayOfYear <= s_daysToMonth[leapIndex][month]) break;
            }
            dayOfYear = dayOfYear - s_daysToMonth[leapIndex][month - 1];

            // DateTime throws ArgumentOutOfRangeException when the year falls outside 1 to 9999,
            // as small day numbers produce.
            return new DateTime(year, month, dayOfYear);
        }
        /// <summary>
        /// Row 1 starts the cycle with a 366-day year and row 0 with a 365-day year; the later
        /// three years add 365 each.
        /// </summary>
        private static readonly int[][] s_daysIn4Years = new[]{
            new[] {0, 365, 730, 1095, 1460},
            new[] {0, 366, 731, 1096, 1461}
        };
        /// <summary>
        /// These are days before each month, with the last entry being the year length; row 0 is a
        /// common year and row 1 a leap year.
        /// </summary>
        private static readonly int[][] s_daysToMonth = new[]{
            new[] {0, 31, 59, 90, 120, 151, 181, 212, 243, 273, 304, 334, 365},
            new[] {0, 31, 60, 91, 121, 152, 182, 213, 244, 274, 305, 335, 366}
        };
    }
}
