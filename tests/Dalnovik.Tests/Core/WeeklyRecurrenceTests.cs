/*
 * Checks that a weekly schedule turned into XML by ToString and parsed by the string constructor
 * equals the original and has the same hash code, even though its entries were added out of day
 * order.
 */
using System;
using Dalnovik.Scheduling;
using Xunit;

namespace Dalnovik.Tests.Core
{
    public class WeeklyRecurrenceTests
    {
        [Fact]
        public void AScheduleReadBackFromItsXmlEqualsTheScheduleThatWroteIt()
        {
            var schedule = new WeeklyRecurrence();
            schedule.Add(DayOfWeek.Friday, 18, 30);
            schedule.Add(DayOfWeek.Monday, 8, 0);

            var read = new WeeklyRecurrence(schedule.ToString());

            Assert.Equal(schedule, read);
            Assert.Equal(schedule.GetHashCode(), read.GetHashCode());
            // Adding to the copy must make the two differ, showing that equality compares their
            // entries.
            read.Add(DayOfWeek.Sunday, 12, 0);
            Assert.NotEqual(schedule, read);
        }
    }
}
