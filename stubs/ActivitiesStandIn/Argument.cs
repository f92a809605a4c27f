// Stand-in for the WF4 runtime (System.Activities.Argument): the binding of an activity argument to the
// expression that gives or takes its value.
namespace System.Activities
{
    public abstract class Argument
    {
        private ActivityWithResult expression;

        internal Argument(Type argumentType, ArgumentDirection direction)
        {
            ArgumentType = argumentType;
            Direction = direction;
        }

        public Type ArgumentType { get; private set; }

        public ArgumentDirection Direction { get; private set; }

        public ActivityWithResult Expression
        {
            get { return expression; }
            set { expression = value; }
        }

        /// <summary>
        /// The value of the argument in the running activity's context.
        /// </summary>
        public object Get(ActivityContext context)
        {
            return context.GetArgumentLocation(this).Value;
        }

        public T Get<T>(ActivityContext context)
        {
            object value = Get(context);
            return value == null ? default(T) : (T)value;
        }

        /// <summary>
        /// Sets the value; for an Out argument it also reaches the variable the argument is bound to.
        /// </summary>
        public void Set(ActivityContext context, object value)
        {
            context.GetArgumentLocation(this).Value = value;
        }
    }
}
