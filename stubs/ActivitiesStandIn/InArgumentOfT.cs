// Stand-in for the WF4 runtime (System.Activities.InArgument<T>): a typed In argument whose value comes
// from a literal, a variable, a delegate argument, a lambda or a Visual Basic expression.
using System.Activities.Expressions;
using System.Windows.Markup;

namespace System.Activities
{
    /// <summary>
    /// Unlike the WF4 class, this stub has no static FromValue, FromVariable, FromDelegateArgument
    /// or FromExpression factories, so an InArgument&lt;T&gt; is made only through its constructors
    /// or implicit conversions.
    /// </summary>
    [ContentProperty("Expression")]
    public sealed class InArgument<T> : InArgument
    {
        public InArgument()
            : base(typeof(T))
        {
        }

        public InArgument(T constValue)
            : this()
        {
            Expression = new Literal<T>(constValue);
        }

        public InArgument(Activity<T> expression)
            : this()
        {
            Expression = expression;
        }

        public InArgument(Variable variable)
            : this()
        {
            Expression = new VariableValue<T>(variable);
        }

        public InArgument(DelegateArgument delegateArgument)
            : this()
        {
            Expression = new DelegateArgumentValue<T>(delegateArgument);
        }

        public InArgument(System.Linq.Expressions.Expression<Func<ActivityContext, T>> expression)
            : this()
        {
            Expression = new LambdaValue<T>(expression);
        }

        public new Activity<T> Expression
        {
            get { return (Activity<T>)base.Expression; }
            set { base.Expression = value; }
        }

        public new T Get(ActivityContext context)
        {
            return Get<T>(context);
        }

        public static implicit operator InArgument<T>(T constValue)
        {
            return new InArgument<T>(constValue);
        }

        public static implicit operator InArgument<T>(Variable variable)
        {
            return new InArgument<T>(variable);
        }

        public static implicit operator InArgument<T>(DelegateArgument delegateArgument)
        {
            return new InArgument<T>(delegateArgument);
        }

        public static implicit operator InArgument<T>(Activity<T> expression)
        {
            return new InArgument<T>(expression);
        }
    }
}
