// Stand-in for the WF4 runtime (System.Activities.Variable<T>): a typed variable.
using System.Activities.Expressions;

namespace System.Activities
{
    public sealed class Variable<T> : Variable
    {
        public Variable()
        {
        }

        public Variable(string name)
        {
            Name = name;
        }

        public Variable(string name, T defaultValue)
        {
            Name = name;
            Default = new Literal<T>(defaultValue);
        }

        public override Type Type
        {
            get { return typeof(T); }
        }

        public Activity<T> Default { get; set; }

        internal override ActivityWithResult DefaultCore
        {
            get { return Default; }
            set { Default = (Activity<T>)value; }
        }

        public T Get(ActivityContext context)
        {
            object value = context.GetReferenceLocation(this, Name).Value;
            return value == null ? default(T) : (T)value;
        }

        public void Set(ActivityContext context, T value)
        {
            context.GetReferenceLocation(this, Name).Value = value;
        }
    }
}
