/*
 * Decides whether a recurring job is due by placing run times on a grid that starts at startIn and
 * steps by value units of seconds, minutes, hours, days or months. ShouldRun picks the moment
 * after which the next run must fall, CalculateNextScheduledTime finds the first grid point after
 * that moment, and AddMonthsSafe steps months while keeping the starting day wherever the month is
 * long enough.
 */
using System;

namespace Telviren.Extrator.Core.Internals
{
    public class Scheduler
    {
        /// <summary>
        /// type is one of "s", "m", "h", "d" or "M", and value must be positive, since zero makes
        /// the interval division throw. Without lastExecuted, the first run falls one interval
        /// after startIn. Example: "h" with value 6 and lastExecuted 55h30m after startIn: the
        /// search starts one second later, the grid point below it is startIn+54h, so the next run
        /// is startIn+60h and is due once Now reaches it.
        /// </summary>
        public static bool ShouldRun(string type, DateTime? startInOpt, int value, DateTime? lastExecuted, out DateTime nextScheduledTime)
        {
            // With no start given, the grid begins at midnight on 1 January of the current year.
            DateTime startIn = startInOpt.HasValue ? startInOpt.Value : new DateTime(DateTime.Today.Year, 1, 1);

            // One second past the last run, so the grid point of that run is not chosen again.
            DateTime rangeStart = lastExecuted.HasValue ? lastExecuted.Value.AddSeconds(1) : startIn;
            nextScheduledTime = CalculateNextScheduledTime(type, startIn, value, rangeStart);
            if (lastExecuted.HasValue)
                return DateTime.Now >= nextScheduledTime && lastExecuted.Value < nextScheduledTime;

            return DateTime.Now >= nextScheduledTime;

        }

        private static DateTime CalculateNextScheduledTime(string type, DateTime startIn, int value, DateTime currentTime)
        {
            // For the fixed-length units, the elapsed time is cut to whole units and rounded down
            // to a multiple of value. When currentTime is not before startIn, this gives the last
            // grid point at or before currentTime.
            TimeSpan diff = currentTime - startIn;
            DateTime rawSchedule;
            switch (type)
            {
                case "s":
                    long totalSeconds = (long)diff.TotalSeconds;
                    long intervals = totalSeconds / value;
                    rawSchedule = startIn.AddSeconds(intervals * value);
                    break;
                case "m":
                    long totalMinutes = (long)diff.TotalMinutes;
                    long minuteIntervals = totalMinutes / value;
                    rawSchedule = startIn.AddMinutes(minuteIntervals * value);
                    break;
                case "h":
                    long totalHours = (long)diff.TotalHours;
                    long hourIntervals = totalHours / value;
                    rawSchedule = startIn.AddHours(hourIntervals * value);
                    break;
                case "d":
                    long totalDays = (long)diff.TotalDays;
                    long dayIntervals = totalDays / value;
                    rawSchedule = startIn.AddDays(dayIntervals * value);
                    break;
                case "M":
                    // Months are counted by calendar only, ignoring day and time, so this point
                    // can lie after currentTime. Example: a start on the 31st and a currentTime on
                    // the 10th two calendar months later give the 31st of that later month, which
                    // is already ahead and is kept as is.
                    int monthDiff = (currentTime.Year - startIn.Year) * 12 + (currentTime.Month - startIn.Month);
                    int monthIntervals = monthDiff / value;
                    rawSchedule = AddMonthsSafe(startIn, monthIntervals * value, startIn.Day);
                    break;
                default:
                    throw new ArgumentException("Invalid type");
            }

            // Ajustar para o próximo agendamento se o agendamento bruto for antes ou na hora atual
            if (rawSchedule <= currentTime)
            {
                switch (type)
                {
                    case "s":
                        rawSchedule = rawSchedule.AddSeconds(value);
                        break;
                    case "m":
                        rawSchedule = rawSchedule.AddMinutes(value);
                        break;
                    case "h":
                        rawSchedule = rawSchedule.AddHours(value);
                        break;
                    case "d":
                        rawSchedule = rawSchedule.AddDays(value);
                        break;
                    case "M":
                        // Steps from the possibly clamped date but reapplies the start's day, so a
                        // schedule on the 31st returns to the 31st after a shorter month.
                        rawSchedule = AddMonthsSafe(rawSchedule, value, startIn.Day);
                        break;
                }
            }

            return rawSchedule;
        }

        /// <summary>
        /// Carries months past December or before January into the year and clamps the day to the
        /// target month's length. It rebuilds the value from hour, minute and second, so
        /// milliseconds are dropped.
        /// </summary>
        private static DateTime AddMonthsSafe(DateTime date, int months, int originalDay)
        {
            int newYear = date.Year;
            int newMonth = date.Month + months;
            while (newMonth > 12)
            {
                newMonth -= 12;
                newYear++;
            }
            while (newMonth < 1)
            {
                newMonth += 12;
                newYear--;
            }
            int daysInNewMonth = DateTime.DaysInMonth(newYear, newMonth);
            int newDay = Math.Min(originalDay, daysInNewMonth);
            return new DateTime(newYear, newMonth, newDay, date.Hour, date.Minute, date.Second);
        }
    }
}
