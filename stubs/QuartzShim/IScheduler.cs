// Stands in for the Quartz.NET 1.x IScheduler; the shim's StdScheduler hands each call to Quartz 3.
using System;

namespace Quartz
{
    /// <summary>
    /// Holds jobs and triggers and fires the jobs once started.
    /// </summary>
    public interface IScheduler
    {
        string SchedulerName { get; }

        bool IsStarted { get; }

        bool IsShutdown { get; }

        void Start();

        void StartDelayed(TimeSpan delay);

        void Shutdown(bool waitForJobsToComplete);

        DateTime ScheduleJob(JobDetail jobDetail, Trigger trigger);

        DateTime ScheduleJob(Trigger trigger);

        bool DeleteJob(string jobName, string groupName);

        JobDetail GetJobDetail(string jobName, string groupName);

        string[] GetJobNames(string groupName);

        Trigger[] GetTriggersOfJob(string jobName, string groupName);

        void PauseTriggerGroup(string groupName);

        bool IsTriggerGroupPaused(string groupName);
    }
}
