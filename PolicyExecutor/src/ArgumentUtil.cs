/*
 * Tests whether a workflow input argument carries an expression, and whether that expression is a
 * Visual Basic value expression.
 */
using System.Activities;
using Microsoft.VisualBasic.Activities;

namespace PolicyExecutor
{
    public class ArgumentUtil
    {
        public static bool IsInArgumentSet<T>(InArgument arg)
        {
            // True only for a non-null argument whose expression text is neither empty nor
            // whitespace.
            return (arg != null) && (!string.IsNullOrEmpty(arg.Expression.ToString()) && !string.IsNullOrWhiteSpace(arg.Expression.ToString()));
        }

        public static bool IsInArgumentLinked<T>(InArgument<T> arg)
        {
            return IsInArgumentSet<T>(arg) && (arg.Expression is VisualBasicValue<T>);
        }
    }
}
