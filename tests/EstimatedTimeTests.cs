/*
 * Checks EstimatedTime's remaining-time estimate: it is zero before any completion is recorded, it
 * is the mean per-task time multiplied by the remaining count, and its text shows total hours with
 * minutes and seconds. The timing test brackets the estimate between two stopwatches; the
 * formatting test sets the private list of task times by reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using Xunit;

namespace ImageProcessingPipeline.Tests
{
    public class EstimatedTimeTests
    {
        [Fact]
        public void NoMeasuredTask_EstimatesZero()
        {
            var et = new EstimatedTime();
            // Time passes here, yet no completion is recorded, so the estimate must stay zero.
            Thread.Sleep(20);

            Assert.Equal(TimeSpan.Zero, et.EstimateTimeRemaining(50));
            Assert.Equal("Estimated Time Remaining: 00h:00m:00s", et.GetEstimatedTimeRemainingAsString(50));
        }

        [Fact]
        public void SeveralTasks_EstimateIsMeanDurationTimesRemaining()
        {
            // Outer starts before the estimator and inner after it, so together they bound the
            // span it measures.
            var outer = Stopwatch.StartNew();
            var et = new EstimatedTime();
            var inner = Stopwatch.StartNew();
            Thread.Sleep(60);
            et.RecordTaskCompletion();
            Thread.Sleep(60);
            et.RecordTaskCompletion();
            Thread.Sleep(60);
            et.RecordTaskCompletion();
            inner.Stop();
            outer.Stop();

            // Three entries (t0, t1, t2) whose sum is the time from the estimator's creation to the last completion.
            double perTask = et.EstimateTimeRemaining(1).TotalMilliseconds;
            Assert.InRange(perTask, inner.Elapsed.TotalMilliseconds / 3 - 1, outer.Elapsed.TotalMilliseconds / 3 + 1);
            // Ten remaining tasks must give exactly ten times the one-task figure, to zero decimal
            // places.
            Assert.Equal(perTask * 10, et.EstimateTimeRemaining(10).TotalMilliseconds, 0);
        }

        [Fact]
        public void String_ShowsWholeHoursMinutesAndSeconds()
        {
            // Entries 0 and 2 s (the clock cannot be set): one second per task, 10^7 s is 115 days 17 h 46 min 40 s.
            var et = new EstimatedTime();
            typeof(EstimatedTime).GetField("taskTimes", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(et, new List<TimeSpan> { TimeSpan.Zero, TimeSpan.FromSeconds(2) });

            // Hours do not wrap at 24: 115 days and 17 h make 2777 h.
            Assert.Equal("Estimated Time Remaining: 2777h:46m:40s", et.GetEstimatedTimeRemainingAsString(10000000));
        }
    }
}
