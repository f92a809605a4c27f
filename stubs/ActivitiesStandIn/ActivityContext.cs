// Stand-in for the WF4 runtime (System.Activities.ActivityContext): the view an activity or an
// expression has of the arguments and variables in its scope.
namespace System.Activities
{
    public class ActivityContext
    {
        internal readonly WorkflowExecutor Executor;
        internal readonly ActivityInstance Instance;
        internal readonly LocationEnvironment Environment;

        internal ActivityContext(WorkflowExecutor executor, ActivityInstance instance, LocationEnvironment environment)
        {
            Executor = executor;
            Instance = instance;
            Environment = environment;
        }

        /// <summary>
        /// The named variables and root arguments visible here, nearest scope first.
        /// </summary>
        public WorkflowDataContext DataContext
        {
            get { return new WorkflowDataContext(Environment); }
        }

        public T GetValue<T>(InArgument<T> argument)
        {
            return argument.Get(this);
        }

        public void SetValue<T>(OutArgument<T> argument, T value)
        {
            argument.Set(this, value);
        }

        /// <summary>
        /// The location of an argument of the running activity, or of a root argument in scope.
        /// </summary>
        internal Location GetArgumentLocation(Argument argument)
        {
            if (argument == null)
            {
                throw new ArgumentNullException("argument");
            }
            Location location;
            if (Instance != null && Instance.ArgumentLocations.TryGetValue(argument, out location))
            {
                return location;
            }
            location = Environment.Find(argument);
            if (location == null)
            {
                throw new InvalidOperationException("The argument of type '" + argument.ArgumentType + "' cannot be used. Make sure that it is declared on an activity.");
            }
            return location;
        }

        /// <summary>
        /// The location of a variable or delegate argument declared by an enclosing scope.
        /// </summary>
        internal Location GetReferenceLocation(object reference, string name)
        {
            Location location = Environment.Find(reference);
            if (location == null)
            {
                throw new InvalidOperationException("The variable or delegate argument '" + name + "' is not visible at this scope.");
            }
            return location;
        }

        /// <summary>
        /// Evaluates an argument or variable expression in this scope.
        /// </summary>
        internal object Evaluate(ActivityWithResult expression)
        {
            IValueExpression value = expression as IValueExpression;
            if (value != null)
            {
                return value.Evaluate(this);
            }
            ILocationExpression reference = expression as ILocationExpression;
            if (reference != null)
            {
                return reference.GetLocation(this).Value;
            }
            throw new NotSupportedException("The expression activity '" + expression.DisplayName + "' cannot be evaluated as an argument value.");
        }
    }
}
