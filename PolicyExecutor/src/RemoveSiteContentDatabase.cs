using System.Activities;
using System.Collections.Generic;
using System.Linq;
using PolicyExecutor;

namespace PolicyExecutor
{
    /// <summary>
    /// Removes a site content database by name. The script runs as a 64-bit process and its output
    /// comes back as Xml.
    /// </summary>
    public sealed class RemoveSiteContentDatabase : ScriptActivity
    {
        //VARIABLES
        public InArgument<string> DatabaseName { get; set; }
        /// <summary>
        /// The display, item and item-property members follow the same pattern as the other
        /// activities: designer name, linked source object and chosen source property.
        /// </summary>
        public string DatabaseName_DisplayArg { get; set; }
        public InArgument<object> DatabaseName_Item { get; set; }
        public string DatabaseName_ItemProp { get; set; }

        /////////////////////////////////////////////////////////////////
        //OUTPUT VARIABLES
        public OutArgument<string> OutPut_64 { get; set; }

        /// <summary>
        /// constructor
        /// </summary>
        public RemoveSiteContentDatabase()
        {
            // Display caption for the designer.
            this.DisplayName = "Remove Site Content Database";
        }

        /// <summary>
        /// Checks at design time that a database name is given.
        /// </summary>
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            // The label is the one shown in the validation message.
            ValidateRequiredString(metadata, "Database Name", DatabaseName_DisplayArg);
        }

        /// <summary>
        /// this method will execute each time the activity is run. All defined parameters, properties,
        /// and variables will be loaded into the runspace from dynamic options properties (runspace options)
        /// </summary>
        /// <param name="context"></param>
        protected override void Execute(NativeActivityContext context)
        {
            // create the argument list
            List<ScriptArgument> scriptArguments = new List<ScriptArgument>();
            // Run parameters are cleared on every execution so that values from an earlier run of
            // the same instance are not sent again.
            m_dicRunParameters.Clear();

            //INPUT VARIABLES
            scriptArguments.Add(new ScriptArgument("DatabaseName", DatabaseName_ItemProp, typeof(string),
                    DatabaseName.Get(context),  DatabaseName.Direction.ToString(),  true));

            AddLinkedOjbect("DatabaseName", DatabaseName_Item.Get(context));
            
            // OUTPUT VARIABLES
            scriptArguments.Add(new ScriptArgument("OutPut_64", typeof(string),
                context, OutPut_64, false));

            // create the return code as an output argument
            scriptArguments.Add(new ScriptArgument("Result", typeof(int),
            context, this.Result, false));

            //policy cannot run as 32 bit because stuff depends on environment 64 bit - sharepoint and such
            Execute64bit(scriptArguments, ExecutionEngineEnums.RunspaceType.rtNone,
                ScriptActivity.OutputType.Xml);
        }
    }
}
