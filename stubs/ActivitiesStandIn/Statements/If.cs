// Stand-in for the WF4 runtime (System.Activities.Statements.If): runs Then or Else by a condition.
namespace System.Activities.Statements
{
    public sealed class If : NativeActivity
    {
        [RequiredArgument]
        public InArgument<bool> Condition { get; set; }

        public Activity Then { get; set; }

        public Activity Else { get; set; }

        protected override void Execute(NativeActivityContext context)
        {
            Activity branch = Condition.Get(context) ? Then : Else;
            if (branch != null)
            {
                context.ScheduleActivity(branch);
            }
        }
    }
}
