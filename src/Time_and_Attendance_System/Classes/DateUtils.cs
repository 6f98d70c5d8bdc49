/*
 * Builds a map from holiday name to date for a given year, using either a fixed day of the month
 * or the nth occurrence of a weekday counted from a start day. The installer stores two years of
 * these dates in its database.
 */
using System;
using System.Collections.Generic;

namespace Time_and_Attendance_System.Classes
{
    public static class DateUtils
    {
        /// <summary>
        /// Each entry is built from GetHoliday(start year, divisor, holiday month, year, nth
        /// weekday, day of week, day). Weekday 0 means a fixed date. For example, 4 with Thursday
        /// in November gives the fourth Thursday.
        /// </summary>
        public static Dictionary<string, DateTime> GetHolidays(int year)
        {
            // The DateTime casts rely on GetHoliday returning a value; no entry passes a start
            // year, so none is filtered out. Fixed dates ignore the day-of-week argument. For
            // 2024, Labor Day is 2 September and Thanksgiving is 28 November.
            var holidays = new Dictionary<string, DateTime>();

            holidays.Add("New Year's Day", (DateTime)GetHoliday(null, null, 1, year, 0, DayOfWeek.Monday, 1));
            holidays.Add("Independence Day", (DateTime)GetHoliday(null, null, 7, year, 0, DayOfWeek.Saturday, 4));
            holidays.Add("Labor Day", (DateTime)GetHoliday(null, null, 9, year, 1, DayOfWeek.Monday, 1));
            holidays.Add("Thanksgiving Day", (DateTime)GetHoliday(null, null, 11, year, 4, DayOfWeek.Thursday, 1));
            holidays.Add("Christmas Day", (DateTime)GetHoliday(null, null, 12, year, 0, DayOfWeek.Thursday, 25));

            return holidays;
        }

        /// <summary>
        /// When startYear and divisor are both set, the holiday applies only in years where (year -
        /// startYear) is a multiple of divisor. Otherwise null is returned.
        /// </summary>
        private static DateTime? GetHoliday(int? startYear, int? divisor, int holidayMonth, int year, int weekday, DayOfWeek dayOfWeek, int dayOfMonth)
        {
            if (startYear.HasValue && divisor.HasValue)
            {
                if ((year - startYear.Value) % divisor.Value != 0)
                {
                    return null;
                }
            }

            // A dayOfMonth that does not exist in the month makes the DateTime constructor throw
            // ArgumentOutOfRangeException.
            if (weekday == 0)
            {
                return new DateTime(year, holidayMonth, dayOfMonth);
            }
            else
            {
                int currWeekday = 0;

                // Scans forward from dayOfMonth up to, but not including, the same day next month,
                // counting matching weekdays.
                if (weekday > 0)
                {
                    DateTime dateTime = new DateTime(year, holidayMonth, dayOfMonth);
                    DateTime end = new DateTime(year, holidayMonth, dayOfMonth).AddMonths(1);

                    int direction = 1;

                    for (DateTime dt = dateTime; dt < end; dt = dt.AddDays(direction))
                    {
                        if (dt.DayOfWeek == dayOfWeek)
                        {
                            currWeekday++;
                        }

                        if (weekday == currWeekday)
                        {
                            return dt;
                        }
                    }
                }
                else if (weekday < 0)
                {
                    DateTime date = new DateTime(year, holidayMonth, dayOfMonth).AddMonths(1);

                    DateTime dateTime = date.AddDays(-1);
                    DateTime end = new DateTime(year, holidayMonth, dayOfMonth);

                    int direction = -1;

                    for (DateTime dt = dateTime; dt >= end; dt = dt.AddDays(direction))
                    {
                        if (dt.DayOfWeek == dayOfWeek)
                        {
                            currWeekday++;
                        }

                        if (-weekday == currWeekday)
                        {
                            return dt;
                        }
                    }
                }

                // Reached when the window holds fewer matching weekdays than requested.
                return null;
            }
        }
    }
}
