using System;
using System.Linq;
using System.Activities;
using System.Collections.ObjectModel;

namespace PolicyExecutor
{
    /// <summary>
    /// Runs its child activities one at a time, in collection order, each scheduled only after the
    /// previous one completes.
    /// </summary>
    public sealed class SequenceActivity : NativeActivity
    {
        private CompletionCallback onChildCompleted;
        /// <summary>
        /// Implementation variables keep per-instance state in the workflow runtime, so several
        /// running instances of one definition do not share progress.
        /// </summary>
        private readonly Variable<bool> bodyCompleted = new Variable<bool>
        {
            Name = "BodyCompleted"
        };
        private readonly Variable<int> lastIndexHint = new Variable<int>
        {
            Name = "LastIndexHint"
        };

        public Collection<Activity> Activities { get; set; }

        public Collection<Variable> Variables { get; set; }


        public SequenceActivity()
        {
            Activities = new Collection<Activity>();
            Variables = new Collection<Variable>();
            Name = this.DisplayName;
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            // Implementation variables must be registered before the base call so the runtime
            // knows them when the activity is built.
            metadata.AddImplementationVariable(this.lastIndexHint);
            metadata.AddImplementationVariable(this.bodyCompleted);
            metadata.SetVariablesCollection(Variables);
            metadata.SetChildrenCollection(Activities);
            base.CacheMetadata(metadata);

            // An empty sequence is rejected at design time; at run time it would simply finish
            // with nothing scheduled.
            if (this.Activities.Count == 0)
            {
                metadata.AddValidationError(new System.Activities.Validation.ValidationError("At least one object must be added to " + this.DisplayName));
            }
        }

        private string m_strName;
        public string Name
        {
            get
            {
                return m_strName;
            }
            set
            {
                m_strName = value;
            }
        }


        protected override void Execute(NativeActivityContext context)
        {
            this.ScheduleChildActivities(context);
        }

        //To schedule a activity.
        //If Activities collection is not empty and not all activities in collection have been scheduled, schedule one of the unscheduled activity. 
        private void ScheduleChildActivities(NativeActivityContext context)
        {
            // The first child always sits at index 0, matching the starting value of
            // lastIndexHint.
            if (this.ActivitiesCollectionIsNotEmpty() && this.ActivitiesHaveNotCompleted(context))
            {
                context.ScheduleActivity(this.Activities.First(), this.OnChildCompletedCallback);//if collection IsNotEmpty then fire first activity.
            }
        }

        /// <summary>
        /// The callback is created once and reused, so every scheduled child gets the same delegate
        /// instance.
        /// </summary>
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

        //ChildActivity  completion callback.
        //Get the lastindex from LastIndexHint and add 1, to get next activity's index.
        //If index less than count of activities collection, schedule next activity in activities collection. else 
        //If index greater than activities count, it mean that all activities scheduled, so set bodyComplete to complete.
        private void OnChildCompleted(NativeActivityContext context, ActivityInstance completedInstance)
        {
            // Example: with three children, completions at hints 0 and 1 schedule indexes 1 and 2;
            // at hint 2 the next index, 3, is not below 3, so the body is marked complete.
            int iLastIndex = this.lastIndexHint.Get(context);
            int iCurrentIndex = iLastIndex + 1;
            if (iCurrentIndex < this.Activities.Count)
            {
                this.lastIndexHint.Set(context, iCurrentIndex);
                Activity currentActivity = this.Activities[iCurrentIndex];
                context.ScheduleActivity(currentActivity, this.OnChildCompletedCallback);
            }
            else
            {
                this.bodyCompleted.Set(context, true);
                // With bodyCompleted set, this call schedules nothing, and the sequence ends once
                // no children remain.
                this.ScheduleChildActivities(context);
            }
        }

        //return true if all activity has not been scheduled.
        private bool ActivitiesHaveNotCompleted(NativeActivityContext context)
        {
            return !this.bodyCompleted.Get(context);
        }

        //return true if activities collection is not empty
        private bool ActivitiesCollectionIsNotEmpty()
        {
            return this.Activities.Count > 0;
        }
    }


}
