/*
 * Takes one double, MbxSize, and returns an object collection, an OutPut_64 string and Result.
 * Execute clears m_dicRunParameters, adds MbxSize with its item property and linked item, and then
 * adds the outputs. It finishes by calling Execute64bit with runspace type rtNone and XML output.
 */
using System;
using System.Collections.Generic;
using System.Activities;

namespace PolicyExecutor
{
    public sealed class MailboxesLargerThanX : ScriptActivity
    {
        /// <summary>
        /// A double input, so its entry is typed System.Double; for example, 500 travels as 500.0.
        /// </summary>
        public InArgument<double> MbxSize { get; set; }
        public string MbxSize_DisplayArg { get; set; }
        public InArgument<object> MbxSize_Item { get; set; }
        public string MbxSize_ItemProp { get; set; }

        public OutArgument<string> OutPut_64 { get; set; }

        public OutArgument<IEnumerable<object>> LargeMailboxes { get; set; }

        public MailboxesLargerThanX()
            : base()
        {
            DisplayName = "Mailboxes Larger Than X";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            // The label "MbxSize" and MbxSize_DisplayArg go to the required-string check; the
            // double itself is not inspected here.
            ValidateRequiredString(metadata, "MbxSize", MbxSize_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lst = new List<ScriptArgument>();

            m_dicRunParameters.Clear();
            lst.Add(new ScriptArgument(
                Name: "MbxSize",
                strItemProp: MbxSize_ItemProp,
                Type: typeof(System.Double),
                value: MbxSize.Get(context),
                Direction: MbxSize.Direction.ToString(),
                isInArgument: true));        

            // Uses the same name string as the MbxSize entry just added.
            AddLinkedOjbect("MbxSize",MbxSize_Item.Get(context));            
            lst.Add(new ScriptArgument(
                Name: "OutPut_64",
                Type: typeof(System.String),
                context: context,
                arg: OutPut_64,
                isInArgument: false));        

            lst.Add(new ScriptArgument(
                Name: "LargeMailboxes",
                Type: typeof(System.Collections.Generic.IEnumerable<System.Object>),
                context: context,
                arg: LargeMailboxes,
                isInArgument: false));        

            lst.Add(new ScriptArgument(
                Name: "Result",
                Type: typeof(System.Int32),
                context: context,
                arg: this.Result,
                isInArgument: false));


            // OutputType.Xml goes with a collection output here, while GetMailboxSize, which
            // returns only strings, uses OutputType.Text.
            Execute64bit(
                execArgs: lst,
                rsType: ExecutionEngineEnums.RunspaceType.rtNone,
                outputType: OutputType.Xml);
        }
    }
}
