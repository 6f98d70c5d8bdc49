/*
 * Pins the name and date of each of the five holidays that DateUtils.GetHolidays gives for 2024.
 */
using System;
using Time_and_Attendance_System.Classes;
using Xunit;

namespace Tests
{
    public class DateUtilsTests
    {
        [Fact]
        public void HolidaysOf2024()
        {
            var holidays = DateUtils.GetHolidays(2024);

            Assert.Equal(5, holidays.Count);
            Assert.Equal(new DateTime(2024, 1, 1), holidays["New Year's Day"]);
            Assert.Equal(new DateTime(2024, 7, 4), holidays["Independence Day"]);
            // Labor Day and Thanksgiving move by weekday: 2 September 2024 is that month's first
            // Monday, and 28 November is its fourth Thursday.
            Assert.Equal(new DateTime(2024, 9, 2), holidays["Labor Day"]);
            Assert.Equal(new DateTime(2024, 11, 28), holidays["Thanksgiving Day"]);
            Assert.Equal(new DateTime(2024, 12, 25), holidays["Christmas Day"]);
        }
    }
}
