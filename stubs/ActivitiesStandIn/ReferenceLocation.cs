// Stand-in for the WF4 runtime: the location of an Out or InOut argument, which writes through to the
// variable or argument its expression names, converting the value to that location's type.
namespace System.Activities
{
    internal sealed class ReferenceLocation : Location
    {
        private readonly Type type;
        private readonly Location target;
        private readonly bool readsTarget;
        private object buffer;

        /// <summary>
        /// An Out argument reads back what was last set on it; an InOut argument reads its target.
        /// </summary>
        public ReferenceLocation(Type type, Location target, bool readsTarget)
        {
            this.type = type;
            this.target = target;
            this.readsTarget = readsTarget;
            buffer = type.IsValueType ? Activator.CreateInstance(type) : null;
        }

        public override Type LocationType
        {
            get { return type; }
        }

        protected override object ValueCore
        {
            get { return readsTarget ? ValueConverter.Convert(target.Value, type) : buffer; }
            set
            {
                buffer = value;
                target.Value = ValueConverter.Convert(value, target.LocationType);
            }
        }
    }
}
