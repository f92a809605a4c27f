// Stand-in for the WF4 runtime (System.Activities.Location): the storage of one argument, variable or
// delegate argument value.
namespace System.Activities
{
    public abstract class Location
    {
        public abstract Type LocationType { get; }

        public object Value
        {
            get { return ValueCore; }
            set { ValueCore = value; }
        }

        protected abstract object ValueCore { get; set; }

        internal static Location Create(Type type)
        {
            return (Location)Activator.CreateInstance(typeof(Location<>).MakeGenericType(type));
        }
    }
}
