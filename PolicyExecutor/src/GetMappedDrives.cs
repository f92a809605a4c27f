/*
 * Defines an activity that lists a computer's mapped drives. CacheMetadata checks that the
 * computer name has a display value. Execute then sends the name and its linked item to
 * ExecuteDebug, together with two outputs: MappedDrives as a sequence of objects and Result as an
 * integer.
 */
using System;
using System.Collections.Generic;
using System.Activities;
using System.Activities.Statements;
using System.Collections.Generic;
namespace PolicyExecutor
{
    public sealed class GetMappedDrives : ScriptActivity
    {
        // Define an activity input arguments of type string
        public InArgument<string> Computer { get; set; }
        public string Computer_DisplayArg { get; set; }
        public InArgument<Object> Computer_Item { get; set; }
        public string Computer_ItemProp { get; set; }

        /// <summary>
        /// The ScriptArgument below declares the same IEnumerable&lt;Object&gt; type, so the drive
        /// entries carry no more specific static type in this code.
        /// </summary>
        public OutArgument<IEnumerable<Object>> MappedDrives { get; set; }

        public GetMappedDrives()
        {
            this.DisplayName = "Get Mapped Drives";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "Computer", this.Computer_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lstArgs = new List<ScriptArgument>();
            // Clears the shared run parameters before this run's linked item is added under
            // Computer.
            m_dicRunParameters.Clear();

            lstArgs.Add(new ScriptArgument("Computer",
                Computer_ItemProp,
                typeof(System.String),
                Computer.Get(context),
                Computer.Direction.ToString(),
                true));
            // The key Computer matches the ScriptArgument name, tying the linked item to that
            // argument by name.
            this.AddLinkedOjbect("Computer", this.Computer_Item.Get(context));

            // Output parameters
            lstArgs.Add(new ScriptArgument("MappedDrives",
                typeof(IEnumerable<Object>),
                context,
                MappedDrives,
                false));

            lstArgs.Add(new ScriptArgument("Result",
                typeof(System.Int32),
                context,
                Result,
                false));

            // The list holds three entries in order: Computer, MappedDrives, Result.
            ExecuteDebug(lstArgs);

        }
    }
}
