/*
 * Workflow activity that passes two numbers and an operation name to ExecuteDebug, and binds
 * Result and a double NumberResult as outputs. CacheMetadata checks that both numbers are
 * supplied. Workflow itself enforces Operation through RequiredArgument. Execute adds the numbers
 * with their linked items, then the operation, then the two outputs.
 */
using System;
using System.Activities;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public sealed class Math : ScriptActivity
    {
        public Math()
        {
            DisplayName = "Math";
        }

        //Variables
        public InArgument<System.Double> Number0 { get; set; }
        public System.String Number0_DisplayArg { get; set; }
        public InArgument<System.Object> Number0_Item { get; set; }
        /// <summary>
        /// Item property name for Number0, passed into its ScriptArgument in Execute.
        /// </summary>
        public System.String Number0_ItemProp { get; set; }

        public InArgument<System.Double> Number1 { get; set; }
        public System.String Number1_DisplayArg { get; set; }
        public InArgument<System.Object> Number1_Item { get; set; }
        public System.String Number1_ItemProp { get; set; }

        /// <summary>
        /// This attribute makes the workflow runtime reject an unbound Operation, which is why
        /// CacheMetadata does not check it.
        /// </summary>
        [RequiredArgument]
        public InArgument<System.String> Operation { get; set; }

        //Outputs
        public OutArgument<System.Double> NumberResult { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            // Unlike the string checks, ValidateRequiredNumber also receives the InArgument
            // itself, along with the name and display text.
            ValidateRequiredNumber(metadata, "Number0", Number0_DisplayArg, Number0);
            ValidateRequiredNumber(metadata, "Number1", Number1_DisplayArg, Number1);
        }
    
        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> Arguments = new List<ScriptArgument>();
            this.m_dicRunParameters.Clear();    // force parameters to be rebuilt

            //Add arguments to list
            Arguments.Add(new ScriptArgument("Number0", Number0_ItemProp, typeof(System.Double), Number0.Get(context), Number0.Direction.ToString(), true));
            // Number0_Item must be bound, because Get is called on it directly.
            AddLinkedOjbect("Number0", Number0_Item.Get(context));
            
            Arguments.Add(new ScriptArgument("Number1", Number1_ItemProp, typeof(System.Double), Number1.Get(context), Number1.Direction.ToString(), true));
            AddLinkedOjbect("Number1", Number1_Item.Get(context));

            // Operation has no item property or linked object. Its final constructor flag is
            // false, unlike the true used for the number inputs.
            Arguments.Add(new ScriptArgument("Operation", typeof(System.String), Operation.Get(context), Operation.Direction.ToString(), false));
            Arguments.Add(new ScriptArgument("Result", typeof(int), context, Result, false));
            // NumberResult is declared as a double, matching the Double type of the two inputs.
            Arguments.Add(new ScriptArgument("NumberResult", typeof(System.Double), context, NumberResult, false));
            ExecuteDebug(Arguments);
        }
    }
}
