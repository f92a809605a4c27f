/*
 * String values stored in T_SelfHealStatus.SelfHealStatus; Remediate sets InProgress before a
 * remediation and Success, SuccessWithErrors or Failed after it.
 */
using System;
using System.Security.Principal;

namespace dradaria.agent.framework.Selfhealing
{
    //AEM-4231
    public static class RemediationKeys
    {
        public static readonly String SH_INPROGRESS = "InProgress";
        public static readonly String SH_COMPLETED = "Success";
        public static readonly String SH_COMPLETEDWITHERRORS = "SuccessWithErrors";
        public static readonly String SH_MAXRETRIESREACHED = "MaxRetriesReached";
        public static readonly String SH_FAILED = "Failed";
    }
}
