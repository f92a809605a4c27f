// Stand-in for the WF4 runtime (System.Activities.Statements.Sequence): runs its activities one after
// another, with variables visible to all of them.
using System.Collections.ObjectModel;
using System.Windows.Markup;

namespace System.Activities.Statements
{
    [ContentProperty("Activities")]
    public sealed class Sequence : NativeActivity
    {
        private readonly Collection<Activity> activities = new Collection<Activity>();
        private readonly Collection<Variable> variables = new Collection<Variable>();
        private readonly Variable<int> nextIndex = new Variable<int>();

        public Collection<Activity> Activities
        {
            get { return activities; }
        }

        public Collection<Variable> Variables
        {
            get { return variables; }
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            metadata.SetChildrenCollection(activities);
            metadata.SetVariablesCollection(variables);
            metadata.AddImplementationVariable(nextIndex);
        }

        protected override void Execute(NativeActivityContext context)
        {
            ScheduleNext(context);
        }

        private void ScheduleNext(NativeActivityContext context)
        {
            int index = nextIndex.Get(context);
            if (index < activities.Count)
            {
                nextIndex.Set(context, index + 1);
                context.ScheduleActivity(activities[index], OnChildCompleted);
            }
        }

        private void OnChildCompleted(NativeActivityContext context, ActivityInstance completedInstance)
        {
            ScheduleNext(context);
        }
    }
}
