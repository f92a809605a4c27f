// Stand-in for the WF4 runtime (System.Activities.Statements.ForEach<T>): runs Body once for each
// value, one after another.
using System.Collections.Generic;
using System.Windows.Markup;

namespace System.Activities.Statements
{
    [ContentProperty("Body")]
    public sealed class ForEach<T> : NativeActivity
    {
        private readonly Variable<IEnumerator<T>> values = new Variable<IEnumerator<T>>();

        [RequiredArgument]
        public InArgument<IEnumerable<T>> Values { get; set; }

        public ActivityAction<T> Body { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            metadata.AddImplementationVariable(values);
        }

        protected override void Execute(NativeActivityContext context)
        {
            // A null Values ends the loop here without error, whereas WF4 throws
            // InvalidOperationException.
            IEnumerable<T> items = Values.Get(context);
            if (items != null)
            {
                values.Set(context, items.GetEnumerator());
                ScheduleNext(context);
            }
        }

        private void ScheduleNext(NativeActivityContext context)
        {
            IEnumerator<T> enumerator = values.Get(context);
            // Unlike WF4, the stub never disposes the enumerator.
            if (Body != null && Body.Handler != null && enumerator.MoveNext())
            {
                context.ScheduleAction(Body, enumerator.Current, OnBodyCompleted);
            }
        }

        private void OnBodyCompleted(NativeActivityContext context, ActivityInstance completedInstance)
        {
            ScheduleNext(context);
        }
    }
}
