using System;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace ImageProcessingPipeline.Tests
{
    public class EstimatedTimeTests
    {
        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void NoMeasuredTask_EstimatesZero(int recorded)
        {
            // The first completion only starts the clock and counts as a zero-length task.
            var et = new EstimatedTime();
            for (int i = 0; i < recorded; i++)
            {
                et.RecordTaskCompletion();
            }
            Thread.Sleep(20);

            Assert.Equal(TimeSpan.Zero, et.EstimateTimeRemaining(50));
            Assert.Equal("Estimated Time Remaining: 00h:00m:00s", et.GetEstimatedTimeRemainingAsString(50));
        }

        [Fact]
        public void SeveralTasks_EstimateIsMeanDurationTimesRemaining()
        {
            var et = new EstimatedTime();
            var outer = Stopwatch.StartNew();
            et.RecordTaskCompletion();
            var inner = Stopwatch.StartNew();
            Thread.Sleep(60);
            et.RecordTaskCompletion();
            Thread.Sleep(60);
            et.RecordTaskCompletion();
            inner.Stop();
            outer.Stop();

            // Three entries (0, t1, t2) whose sum is the time from the first to the last completion.
            double perTask = et.EstimateTimeRemaining(1).TotalMilliseconds;
            Assert.InRange(perTask, inner.Elapsed.TotalMilliseconds / 3 - 1, outer.Elapsed.TotalMilliseconds / 3 + 1);
            Assert.Equal(perTask * 10, et.EstimateTimeRemaining(10).TotalMilliseconds, 0);
        }

        [Theory]
        [InlineData(100000)]
        [InlineData(10000000)]
        public void String_ShowsWholeHoursMinutesAndSeconds(int remaining)
        {
            var et = new EstimatedTime();
            et.RecordTaskCompletion();
            Thread.Sleep(40);
            et.RecordTaskCompletion();

            TimeSpan t = et.EstimateTimeRemaining(remaining);
            string expected = string.Format("Estimated Time Remaining: {0:D2}h:{1:D2}m:{2:D2}s", (int)t.TotalHours, t.Minutes, t.Seconds);
            Assert.Equal(expected, et.GetEstimatedTimeRemainingAsString(remaining));
        }
    }
}
