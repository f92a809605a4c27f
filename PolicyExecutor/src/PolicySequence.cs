/*
 * A workflow activity that runs its child activities strictly one after another. Execute first
 * copies the PolicyGUID found in the data context into InteractiveProxy.StartObjParameters, then
 * schedules the first child. Each completion callback schedules the next child, using an index
 * kept in a per-instance workflow variable.
 */
using System;
using System.Activities;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace PolicyExecutor
{
    /// <summary>
    /// Root activity of a policy's XAML. It holds the policy variables (one per policy parameter)
    /// and runs its activities one after another. On start it makes the policy's PolicyGUID the
    /// current one, so parameters resolve against this policy.
    /// </summary>
    public sealed class PolicySequence : NativeActivity
    {
        /// <summary>
        /// Cached delegate, so every ScheduleActivity call reuses one callback instance, created
        /// lazily by OnChildCompletedCallback.
        /// </summary>
        private CompletionCallback onChildCompleted;

        /// <summary>
        /// Index of the child last scheduled. It is an implementation variable, so it lives in each
        /// workflow instance rather than in this shared activity object, and its default 0 matches
        /// the first child that Execute schedules.
        /// </summary>
        private readonly Variable<int> lastIndexHint = new Variable<int>
        {
            Name = "LastIndexHint"
        };

        public Collection<Activity> Activities { get; set; }

        public Collection<Variable> Variables { get; set; }

        public PolicySequence()
        {
            Activities = new Collection<Activity>();
            Variables = new Collection<Variable>();
            DisplayName = "Policy";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            // The hint variable stays hidden from children, Variables becomes visible to child
            // expressions, and Activities is declared as the children this activity may schedule.
            metadata.AddImplementationVariable(this.lastIndexHint);
            metadata.SetVariablesCollection(Variables);
            metadata.SetChildrenCollection(Activities);
        }

        protected override void Execute(NativeActivityContext context)
        {
            // Searches the data context properties by exact name; if the property is missing or
            // empty, the current StartObjParameters value is left unchanged.
            PropertyDescriptor policyGuid = context.DataContext.GetProperties().Find("PolicyGUID", false);
            if (policyGuid != null)
            {
                string strPolicyGuid = policyGuid.GetValue(context.DataContext) as string;
                if (!string.IsNullOrEmpty(strPolicyGuid))
                {
                    InteractiveProxy.StartObjParameters.PolicyGUID = strPolicyGuid;
                }
            }

            // An empty sequence schedules nothing and so completes at once.
            if (this.Activities.Count > 0)
            {
                context.ScheduleActivity(this.Activities[0], this.OnChildCompletedCallback);
            }
        }

        private CompletionCallback OnChildCompletedCallback
        {
            get
            {
                if (this.onChildCompleted == null)
                {
                    this.onChildCompleted = new CompletionCallback(this.OnChildCompleted);
                }
                return this.onChildCompleted;
            }
        }

        private void OnChildCompleted(NativeActivityContext context, ActivityInstance completedInstance)
        {
            // With three children, Execute runs index 0. The completions then yield 1, 2 and
            // finally 3, which is not below 3, so nothing more is scheduled and the sequence
            // completes.
            int iNextIndex = this.lastIndexHint.Get(context) + 1;
            if (iNextIndex < this.Activities.Count)
            {
                this.lastIndexHint.Set(context, iNextIndex);
                context.ScheduleActivity(this.Activities[iNextIndex], this.OnChildCompletedCallback);
            }
        }
    }
}
