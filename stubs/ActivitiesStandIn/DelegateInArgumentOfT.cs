// Stand-in for the WF4 runtime (System.Activities.DelegateInArgument<T>): a typed value a delegate's
// handler is scheduled with.
namespace System.Activities
{
    public sealed class DelegateInArgument<T> : DelegateArgument
    {
        public DelegateInArgument()
        {
        }

        public DelegateInArgument(string name)
        {
            Name = name;
        }

        public override Type Type
        {
            get { return typeof(T); }
        }

        public T Get(ActivityContext context)
        {
            object value = context.GetReferenceLocation(this, Name).Value;
            return value == null ? default(T) : (T)value;
        }
    }
}
