/*
 * Checks the decoding of schedule tokens built with ExecSccmTests.Token. Each test creates a
 * schedule through SMS_ST_Base.Create and asks NextEvent for the first event at or after a given
 * time. Friday, the shared start, is 1 January 2027 at 10:30.
 */
using System;
using ExecSccm;
using Xunit;
using static Tests.ExecSccmTests;

namespace Tests
{
    /// <summary>The schedule token rules, through SMS_ST_Base.Create and NextEvent.</summary>
    public class ScheduleTokenTests
    {
        static DateTime Next(ulong token, DateTime noEarlierThan)
        {
            return Program.SMS_ST_Base.Create(token).NextEvent(noEarlierThan);
        }

        static readonly DateTime Friday = new DateTime(2027, 1, 1, 10, 30, 0);

        [Fact]
        public void NonRecurringIsItsStart()
        {
            Program.SMS_ST_Base schedule = Program.SMS_ST_Base.Create(Token(Friday, 1, 1));
            Assert.IsType<Program.SMS_ST_NonRecurring>(schedule);
            // A non-recurring schedule answers its start even when asked for a time a year later.
            Assert.Equal(Friday, schedule.NextEvent(Friday.AddYears(1)));
        }

        [Fact]
        public void IntervalStepsFromItsStart()
        {
            // Every 1 day 2 hours 5 minutes: DaySpan bits 3..7, HourSpan 8..12, MinuteSpan 13..18.
            ulong token = Token(Friday, 2, 1UL << 3 | 2UL << 8 | 5UL << 13);
            // The interval is 26h05m, so the events are Jan 2 12:35 and then Jan 3 14:40. Jan 2 is
            // before the asked Jan 3 10:30, so Jan 3 14:40 is returned.
            Assert.Equal(Friday.AddDays(2).AddHours(4).AddMinutes(10), Next(token, Friday.AddDays(2)));
        }

        [Fact]
        public void WeeklyCountsSundayAsOne()
        {
            // WeeklyInterval bits 13..15, Day bits 16..18.
            Assert.Equal(new DateTime(2027, 1, 2, 10, 30, 0), Next(Token(Friday, 3, 1UL << 13 | 7UL << 16), Friday));
            // The Sundays two weeks apart are Jan 3 and Jan 17, and Jan 10 is skipped. From Monday
            // Jan 4 the next one is Jan 17.
            Assert.Equal(new DateTime(2027, 1, 17, 10, 30, 0), Next(Token(Friday, 3, 2UL << 13 | 1UL << 16), Friday.AddDays(3)));
            // Day 2 is Monday, so the answer is Jan 4.
            Assert.Equal(new DateTime(2027, 1, 4, 10, 30, 0), Next(Token(Friday, 3, 1UL << 13 | 2UL << 16), Friday));
        }

        [Fact]
        public void MonthlyByWeekdayReadsWeekOrderZeroAsLast()
        {
            // WeekOrder bits 9..11, MonthlyInterval 12..15, Day 16..18.
            Assert.Equal(new DateTime(2027, 1, 29, 10, 30, 0), Next(Token(Friday, 4, 0UL << 9 | 1UL << 12 | 6UL << 16), Friday));
            // Asked from Jan 30, the next last Friday is Feb 26.
            Assert.Equal(new DateTime(2027, 2, 26, 10, 30, 0), Next(Token(Friday, 4, 0UL << 9 | 1UL << 12 | 6UL << 16), Friday.AddDays(29)));
            // Second Sunday: Jan 3 is the first, so Jan 10.
            Assert.Equal(new DateTime(2027, 1, 10, 10, 30, 0), Next(Token(Friday, 4, 2UL << 9 | 1UL << 12 | 1UL << 16), Friday));
            // First Saturday every two months: Jan 2 has passed and February is skipped, so Mar 6.
            Assert.Equal(new DateTime(2027, 3, 6, 10, 30, 0), Next(Token(Friday, 4, 1UL << 9 | 2UL << 12 | 7UL << 16), Friday.AddDays(10)));
        }

        [Fact]
        public void MonthlyByDateKeepsItsDay()
        {
            // MonthlyInterval bits 10..13, MonthDay 14..18; MonthDay 0 is the last day.
            ulong lastDay = Token(Friday, 5, 1UL << 10 | 0UL << 14);
            Assert.Equal(new DateTime(2027, 1, 31, 10, 30, 0), Next(lastDay, Friday));
            // 2027 is not a leap year, so the last day is Feb 28.
            Assert.Equal(new DateTime(2027, 2, 28, 10, 30, 0), Next(lastDay, new DateTime(2027, 2, 1)));
            Assert.Equal(new DateTime(2027, 4, 30, 10, 30, 0), Next(lastDay, new DateTime(2027, 4, 1)));
            ulong thirtyFirst = Token(new DateTime(2027, 1, 31, 10, 30, 0), 5, 1UL << 10 | 31UL << 14);
            Assert.Equal(new DateTime(2027, 3, 31, 10, 30, 0), Next(thirtyFirst, new DateTime(2027, 3, 1)));
            // April has no 31st, so the day falls back to April 30.
            Assert.Equal(new DateTime(2027, 4, 30, 10, 30, 0), Next(thirtyFirst, new DateTime(2027, 4, 1)));
        }
    }
}
