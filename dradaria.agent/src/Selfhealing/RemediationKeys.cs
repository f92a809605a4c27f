/*
 * Status strings stored in a self-heal status; Remediate reports InProgress before an action and
 * Success, SuccessWithErrors or Failed after it.
 */
namespace dradaria.agent.Selfhealing
{
    public static class RemediationKeys
    {
        public static readonly string SH_INPROGRESS = "InProgress";
        public static readonly string SH_COMPLETED  = "Success";
        public static readonly string SH_COMPLETEDWITHERRORS = "SuccessWithErrors";
        public static readonly string SH_MAXRETRIESREACHED = "MaxRetriesReached";
        public static readonly string SH_FAILED     = "Failed";
    }
}
