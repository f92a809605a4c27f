// Stands in for the Quartz.NET 1.x scheduler constants.
namespace Quartz
{
    /// <summary>
    /// Names shared by jobs and triggers.
    /// </summary>
    public static class SchedulerConstants
    {
        /// <summary>
        /// Group of a job or trigger created without one.
        /// </summary>
        public const string DefaultGroup = "DEFAULT";
    }
}
