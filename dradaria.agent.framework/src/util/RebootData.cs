using System;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Values are implicit from zero; reordering members changes their numbers.
    /// </summary>
    public enum RebootDataType
    {
        EndpointSecurity,
        RSM,
        IntegratedBackup,
        NET4Install,
        PatchManagement,
        IMMEDIATE,
        // Names the reboot callers use for the members above.
        ES = EndpointSecurity,
        RemoteSupportManager = RSM,
        IBackUp = IntegratedBackup,
        NET4INSTALL = NET4Install,
        Dot4Update = NET4Install,
        PATCH_MANAGEMENT = PatchManagement,
        WINDOWS_UPDATE = PatchManagement
    }

    public enum RebootDataAction
    {
        Install,
        Uninstall,
        Repair,
        NONE,
        ASAP,
        RESTART
    }

    /// <summary>
    /// A reboot a component asks for: who asks (RType), what it is for (RAction) and when it was
    /// asked (ReqDtTm, local time). A request older than the last system start has been served.
    /// </summary>
    public class RebootData
    {
        private readonly RebootDataType rType;
        private readonly RebootDataAction rAction;
        private readonly DateTime reqDtTm;

        public RebootData(RebootDataType rType, RebootDataAction rAction)
        {
            this.rType = rType;
            this.rAction = rAction;
            this.reqDtTm = DateTime.Now;
        }

        public RebootDataType RType
        {
            get { return this.rType; }
        }

        public RebootDataAction RAction
        {
            get { return this.rAction; }
        }

        public DateTime ReqDtTm
        {
            get { return this.reqDtTm; }
        }

        /// <summary>
        /// The text form of an action, as stored with the pending reboots.
        /// </summary>
        public static string actionToText(RebootDataAction action)
        {
            return action.ToString();
        }

        /// <summary>
        /// The action stored as text; text that names no action gives NONE.
        /// </summary>
        public static RebootDataAction textToAction(string text)
        {
            RebootDataAction action;
            return Enum.TryParse(text, true, out action) ? action : RebootDataAction.NONE;
        }
    }
}
