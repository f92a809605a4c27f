// Stands in for the Quartz.NET 1.x JobDetail: the name, group, job type and data of a job.
using System;

namespace Quartz
{
    /// <summary>
    /// Describes a job: its name, group, the IJob type to run and its data map.
    /// </summary>
    public class JobDetail
    {
        private readonly JobDataMap _jobDataMap = new JobDataMap();

        public JobDetail(string name, string group, Type jobType)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Job name cannot be empty.", "name");
            }
            if (jobType == null || !typeof(IJob).IsAssignableFrom(jobType))
            {
                throw new ArgumentException("Job type must implement Quartz.IJob.", "jobType");
            }
            Name = name;
            Group = string.IsNullOrEmpty(group) ? SchedulerConstants.DefaultGroup : group;
            JobType = jobType;
        }

        public string Name { get; private set; }

        public string Group { get; private set; }

        public Type JobType { get; private set; }

        public JobDataMap JobDataMap
        {
            get { return _jobDataMap; }
        }

        public string FullName
        {
            get { return Group + "." + Name; }
        }
    }
}
