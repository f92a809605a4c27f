// Stand-in for the WF4 runtime (System.Activities.Location<T>): a typed value location.
namespace System.Activities
{
    public class Location<T> : Location
    {
        private T value;

        public override Type LocationType
        {
            get { return typeof(T); }
        }

        public new virtual T Value
        {
            get { return value; }
            set { this.value = value; }
        }

        /// <summary>
        /// Null stores default(T); a value of another type throws InvalidCastException.
        /// </summary>
        protected override object ValueCore
        {
            get { return Value; }
            set { Value = value == null ? default(T) : (T)value; }
        }
    }
}
