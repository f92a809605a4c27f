// Stand-in for the WF4 runtime (System.Activities.Expressions.Literal<T>): a constant value.
namespace System.Activities.Expressions
{
    public sealed class Literal<T> : Activity<T>, IValueExpression
    {
        public Literal()
        {
        }

        public Literal(T value)
        {
            Value = value;
        }

        public T Value { get; set; }

        object IValueExpression.Evaluate(ActivityContext context)
        {
            return Value;
        }

        /// <summary>
        /// The text of the value; empty for null.
        /// </summary>
        public override string ToString()
        {
            return Value == null ? string.Empty : Value.ToString();
        }
    }
}
