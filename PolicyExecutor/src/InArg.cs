using System;
using System.Activities;

namespace PolicyExecutor
{
    /// <summary>
    /// Holds one workflow input slot of RunScript or RunPolicy: the argument itself, a linked
    /// object (Item) with the property read from it (ItemProp), and its name, label and type tag.
    /// The counterpart of OutArg.
    /// </summary>
    public class InArg
    {
        public InArgument Arg { get; set; }

        public InArgument<Object> Item { get; set; }

        public string ItemProp { get; set; }

        public string Name { get; set; }

        public string DisplayName { get; set; }

        public String ArgType { get; set; }

        public bool isRequired { get; set; }

        public InArg()
        {
            Item = new InArgument<Object>();
        }

        /// <summary>
        /// Only the tags "string", "number" and "date" create an argument, as in OutArg; the value
        /// text becomes its literal, converted to the tag's type. Any other tag leaves Arg null.
        /// </summary>
        public InArg(String ArgName, String ArgDisplayName, String Value, bool bRequired, String Type)
        {
            Name = ArgName;
            DisplayName = ArgDisplayName;
            ArgType = Type;
            isRequired = bRequired;
            Item = new InArgument<Object>();

            if ("string".Equals(Type))
            {
                Arg = new InArgument<String>(Value);
            }
            else if ("number".Equals(Type))
            {
                Arg = String.IsNullOrEmpty(Value) ? new InArgument<Double>() : new InArgument<Double>(Convert.ToDouble(Value, System.Globalization.CultureInfo.InvariantCulture));
            }
            else if ("date".Equals(Type))
            {
                Arg = String.IsNullOrEmpty(Value) ? new InArgument<DateTime>() : new InArgument<DateTime>(Convert.ToDateTime(Value, System.Globalization.CultureInfo.InvariantCulture));
            }
        }
    }
}
