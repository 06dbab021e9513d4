using System;
using System.Collections.Generic;

/// <summary>
/// Estimates remaining time from the mean duration of completed tasks; times come from the local
/// clock, DateTime.Now.
/// </summary>
public class EstimatedTime
{
    private DateTime startTime;         // When the first task started
    private List<TimeSpan> taskTimes;   // List of times for each task

    // Constructor to initialize the estimator
    public EstimatedTime()
    {
        taskTimes = new List<TimeSpan>();
        startTime = DateTime.Now;  // Mark the start time when the object is created
    }

    // Method that combines estimation and formatting
    public string GetEstimatedTimeRemainingAsString(int remainingTasks)
    {
        // First, get the estimated time remaining
        TimeSpan estimatedTime = EstimateTimeRemaining(remainingTasks);

        // Then, format it as "00h:00m:00s" (whole hours, so a day or more is not dropped)
        return $"Estimated Time Remaining: {(int)estimatedTime.TotalHours:D2}h:{estimatedTime.Minutes:D2}m:{estimatedTime.Seconds:D2}s";
    }

    // Record the time when a task is completed
    public void RecordTaskCompletion()
    {
        // The first task ran from the estimator's creation to its completion.
        if (taskTimes.Count == 0)
        {
            taskTimes.Add(DateTime.Now - startTime); // Account for task 0
            return;
        }
        // Each task is assumed to start where the previous recorded ones ended, so durations are
        // measured back to back from startTime.
        DateTime start = startTime + TotalTaskTime();
        TimeSpan elapsed = DateTime.Now - start; // Calculate how long this task took
        taskTimes.Add(elapsed); // Store the time
    }

    // Estimate time remaining based on the average task time and remaining tasks
    public TimeSpan EstimateTimeRemaining(int remainingTasks)
    {
        // Zero completions yields zero rather than dividing by zero in the average.
        if (taskTimes.Count == 0)
        {
            // If no tasks have been completed yet, return an estimate time of 0
            return TimeSpan.Zero;
        }

        // Calculate the average time per task
        double averageTaskTimeInSeconds = GetAverageTimePerTask().TotalSeconds;

        // Estimate the remaining time
        return TimeSpan.FromSeconds(averageTaskTimeInSeconds * remainingTasks);
    }

    // Get the average time taken for each task so far
    public TimeSpan GetAverageTimePerTask()
    {
        if (taskTimes.Count == 0)
        {
            return TimeSpan.Zero; // No tasks completed, return zero
        }
        else
        {
            // Average = TotalTime / Number of Tasks
            return TimeSpan.FromTicks(TotalTaskTime().Ticks / taskTimes.Count);
        }
    }

    public TimeSpan TotalTaskTime()
    {
        TimeSpan total = new TimeSpan();
        foreach (TimeSpan t in taskTimes)
        {
            total += t;
        }
        return total;
    }
}
