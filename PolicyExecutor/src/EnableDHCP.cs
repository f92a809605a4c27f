/*
 * Takes one computer name and runs ExecuteDebug with it plus the Result output. CacheMetadata
 * checks the name through its _DisplayArg text. Execute clears m_dicRunParameters, then reads the
 * name, its item-property string and its linked item before adding Result.
 */
using System;
using System.Collections.Generic;
using System.Activities;

namespace PolicyExecutor
{
    public sealed class EnableDHCP : ScriptActivity
    {
        public InArgument<string> ComputerName { get; set; }
        public string ComputerName_DisplayArg { get; set; }
        public InArgument<object> ComputerName_Item { get; set; }
        public string ComputerName_ItemProp { get; set; }

        public EnableDHCP()
            : base()
        {
            DisplayName = "Enable DHCP";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            // The check looks at the ComputerName_DisplayArg string under the label "Computer
            // Name", not at the InArgument itself.
            ValidateRequiredString(metadata, "Computer Name", ComputerName_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lst = new List<ScriptArgument>();

            m_dicRunParameters.Clear();
            lst.Add(new ScriptArgument(
                Name: "ComputerName",
                strItemProp: ComputerName_ItemProp,
                Type: typeof(System.String),
                value: ComputerName.Get(context),
                Direction: ComputerName.Direction.ToString(),
                isInArgument: true));        

            // The linked item is registered under "ComputerName", the same name string used for
            // the entry above.
            AddLinkedOjbect("ComputerName",ComputerName_Item.Get(context));            
            lst.Add(new ScriptArgument(
                Name: "Result",
                Type: typeof(System.Int32),
                context: context,
                arg: this.Result,
                isInArgument: false));


            ExecuteDebug(
                execArgs: lst);
        }
    }
}
