// Stand-in for the WF4 runtime (System.Activities.DelegateArgument): a value a delegate's handler is
// scheduled with.
namespace System.Activities
{
    public abstract class DelegateArgument
    {
        internal DelegateArgument()
        {
        }

        public string Name { get; set; }

        public abstract Type Type { get; }

        internal Location CreateLocation()
        {
            return Location.Create(Type);
        }
    }
}
