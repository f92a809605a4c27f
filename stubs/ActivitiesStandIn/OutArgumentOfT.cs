// Stand-in for the WF4 runtime (System.Activities.OutArgument<T>): a typed Out argument bound to the
// location of a variable, a delegate argument or a Visual Basic reference.
using System.Activities.Expressions;
using System.Windows.Markup;

namespace System.Activities
{
    [ContentProperty("Expression")]
    public sealed class OutArgument<T> : OutArgument
    {
        /// <summary>
        /// Unlike WF4, this stub has no constructor taking a lambda expression, so an Out argument
        /// cannot be bound through a lambda here.
        /// </summary>
        public OutArgument()
            : base(typeof(T))
        {
        }

        public OutArgument(Variable variable)
            : this()
        {
            Expression = new VariableReference<T>(variable);
        }

        public OutArgument(DelegateArgument delegateArgument)
            : this()
        {
            Expression = new DelegateArgumentReference<T>(delegateArgument);
        }

        public OutArgument(Activity<Location<T>> expression)
            : this()
        {
            Expression = expression;
        }

        public new Activity<Location<T>> Expression
        {
            get { return (Activity<Location<T>>)base.Expression; }
            set { base.Expression = value; }
        }

        public void Set(ActivityContext context, T value)
        {
            base.Set(context, value);
        }

        public static implicit operator OutArgument<T>(Variable variable)
        {
            return new OutArgument<T>(variable);
        }

        public static implicit operator OutArgument<T>(DelegateArgument delegateArgument)
        {
            return new OutArgument<T>(delegateArgument);
        }

        public static implicit operator OutArgument<T>(Activity<Location<T>> expression)
        {
            return new OutArgument<T>(expression);
        }
    }
}
