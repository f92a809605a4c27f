/*
 * Workflow activity that takes a file name, a data collection, a width and two switches, Append
 * and Invoke. At design time, CacheMetadata requires display text for the file name and the data.
 * Execute builds one ScriptArgument per input and adds Result. It then calls ExecuteDebug. Data
 * and Width are wired differently from the other inputs, as noted at their lines.
 */
using System.Activities;
using System.Activities.Statements;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace PolicyExecutor
{
    public sealed class OutputFile : ScriptActivity
    {
        public OutputFile()
		{
            DisplayName = "Output File";
		}

        public InArgument<string> FileName { get; set; }
        public string FileName_DisplayArg { get; set; }
        public InArgument<object> FileName_Item { get; set; }
        public string FileName_ItemProp { get; set; }

        public InArgument<IEnumerable<object>> Data { get; set; }
        public string Data_DisplayArg { get; set; }
        public InArgument<object> Data_Item { get; set; }
        public string Data_ItemProp { get; set; }

        public InArgument<double> Width { get; set; }
        public string Width_DisplayArg { get; set; }
        /// <summary>
        /// Width_Item is typed as double, unlike the object-typed _Item properties elsewhere, and
        /// it is registered as Width's linked object.
        /// </summary>
        public InArgument<double> Width_Item { get; set; }
        public string Width_ItemProp { get; set; }

        public InArgument<bool> Append { get; set; }

        public InArgument<bool> Invoke { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
		{
            base.CacheMetadata(metadata);
            // The label File Name, written with a space, is what the validation message shows, not
            // the property name FileName.
            ValidateRequiredString(metadata, "File Name", FileName_DisplayArg);
            ValidateRequiredString(metadata, "Data", Data_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lParms = new List<ScriptArgument>();
            m_dicRunParameters.Clear();
            lParms.Add(new ScriptArgument("FileName", FileName_ItemProp, typeof(string), FileName.Get(context), FileName.Direction.ToString(), true));
            AddLinkedOjbect("FileName", FileName_Item.Get(context));
            // The Data entry carries a null value and is typed as string. The collection itself
            // goes in on the next line as the linked object under Data, taken from the Data
            // argument instead of Data_Item.
            lParms.Add(new ScriptArgument("Data", Data_ItemProp, typeof(string), null, Data.Direction.ToString(), true));
            AddLinkedOjbect("Data", Data.Get(context));
            lParms.Add(new ScriptArgument("Width", Width_ItemProp, typeof(double), Width.Get(context), Width.Direction.ToString(), true));
            AddLinkedOjbect("Width", Width_Item.Get(context));
            // Append and Invoke have no item property or linked object and are passed as plain
            // booleans.
            lParms.Add(new ScriptArgument("Append", typeof(bool), Append.Get(context), Append.Direction.ToString(), true));
            lParms.Add(new ScriptArgument("Invoke", typeof(bool), Invoke.Get(context), Invoke.Direction.ToString(), true));
            lParms.Add(new ScriptArgument("Result", typeof(int), context, Result, false));

            ExecuteDebug(lParms);
        }
    }
}
