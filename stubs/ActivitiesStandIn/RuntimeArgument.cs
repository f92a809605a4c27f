// Stand-in for the WF4 runtime (System.Activities.RuntimeArgument): an argument as the runtime knows
// it, with the activity's Argument bound to it.
namespace System.Activities
{
    /// <summary>
    /// Unlike the WF4 class, this stub's RuntimeArgument has no Get, Set, GetLocation or
    /// OverloadGroupNames of its own.
    /// </summary>
    public sealed class RuntimeArgument
    {
        public RuntimeArgument(string name, Type argumentType, ArgumentDirection direction)
            : this(name, argumentType, direction, false)
        {
        }

        public RuntimeArgument(string name, Type argumentType, ArgumentDirection direction, bool isRequired)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }
            if (argumentType == null)
            {
                throw new ArgumentNullException("argumentType");
            }
            Name = name;
            Type = argumentType;
            Direction = direction;
            IsRequired = isRequired;
        }

        public string Name { get; private set; }

        public Type Type { get; private set; }

        public ArgumentDirection Direction { get; private set; }

        public bool IsRequired { get; private set; }

        internal Argument BoundArgument { get; private set; }

        internal void Bind(Argument argument)
        {
            BoundArgument = argument;
        }
    }
}
