// Stand-in for the WF4 runtime (System.Activities.Variable): a named value declared by an activity for
// its children or for itself.
namespace System.Activities
{
    public abstract class Variable
    {
        internal Variable()
        {
        }

        public string Name { get; set; }

        public abstract Type Type { get; }

        internal abstract ActivityWithResult DefaultCore { get; set; }

        /// <summary>
        /// A fresh location for a new scope, holding the value of Default evaluated there.
        /// </summary>
        internal Location CreateLocation(ActivityContext scope)
        {
            Location location = Location.Create(Type);
            if (DefaultCore != null)
            {
                location.Value = ValueConverter.Convert(scope.Evaluate(DefaultCore), Type);
            }
            return location;
        }
    }
}
