/*
 * Holds one process-wide instance that passes task-request lookups and profile-config refreshes on
 * to delegates that other code registers. Callers must set each target through its write-only
 * property before calling GetDTORequest or UpdateProfilesConfig, or that call throws. Setting a
 * target again replaces the earlier one.
 */
using System;
using System.Collections.Concurrent;

namespace dradaria.agent.framework
{
    public class TaskRequestTableAdapter
    {
        /// <summary>
        /// Created once when the type is initialized, so every caller of Instance shares the same
        /// two delegate targets.
        /// </summary>
        private static readonly TaskRequestTableAdapter instance = new TaskRequestTableAdapter();
        private TaskRequestTableAdapter() { }
        public static TaskRequestTableAdapter Instance
        {
            get { return instance; }
        }
        /// <summary>
        /// Null until a caller sets the target; GetDTORequest checks it on each call.
        /// </summary>
        private GetDTORequestDelegate getDTORequestDelegateTarget;
        public delegate DTORequest GetDTORequestDelegate(int taskID);
        public GetDTORequestDelegate GetDTORequestDelegateTarget
        {
            set { getDTORequestDelegateTarget = value; }
        }
        public DTORequest GetDTORequest(int taskID)
        {
            if (getDTORequestDelegateTarget != null)
            {
                return getDTORequestDelegateTarget(taskID);
            }
            throw new System.Exception("GetDTORequestDeleagate has not been set");
        }

        private UpdateProfilesConfigDelegate updateProfilesConfigDelegateTarget;
        public delegate void UpdateProfilesConfigDelegate();
        public UpdateProfilesConfigDelegate UpdateProfilesConfigDelegateTarget
        {
            set { updateProfilesConfigDelegateTarget = value; }
        }
        public void UpdateProfilesConfig()
        {
            if (updateProfilesConfigDelegateTarget != null)
            {
                updateProfilesConfigDelegateTarget();
                return;
            }
            throw new System.Exception("GetRunGetConfigProfilesDelegate has not been set");
        }
    }
}
