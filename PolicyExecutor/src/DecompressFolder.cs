/*
 * Workflow activity that passes a folder, a computer name and a recurse flag to ExecuteDebug as
 * ScriptArgument objects. CacheMetadata requires the folder and computer strings. Execute reads
 * each input from the context, adds it in a fixed order, records linked item objects for the two
 * string inputs and appends the Result output.
 */
using System;
using System.Activities;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public sealed class DecompressFolder : ScriptActivity
    {
        public DecompressFolder()
        {
            DisplayName = "Decompress Folder";
            // Sets the default of true through the implicit conversion to InArgument<bool>. The
            // designer can override it.
            this.Recurse = true;
        }

        //Variables
        public InArgument<System.String> Folder { get; set; }
        /// <summary>
        /// Display text for Folder, checked by ValidateRequiredString in CacheMetadata.
        /// </summary>
        public System.String Folder_DisplayArg { get; set; }
        public InArgument<System.Object> Folder_Item { get; set; }
        public System.String Folder_ItemProp { get; set; }

        public InArgument<System.String> Computer { get; set; }
        public System.String Computer_DisplayArg { get; set; }
        public InArgument<System.Object> Computer_Item { get; set; }
        public System.String Computer_ItemProp { get; set; }

        /// <summary>
        /// Recurse has no _Item or _ItemProp companion, so no linked object is recorded for it.
        /// </summary>
        public InArgument<System.Boolean> Recurse { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "Folder", Folder_DisplayArg);
            ValidateRequiredString(metadata, "Computer", Computer_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {

            List<ScriptArgument> Arguments = new List<ScriptArgument>();
            this.m_dicRunParameters.Clear();    // force parameters to be rebuilt

            //Add arguments to list
            Arguments.Add(new ScriptArgument("Folder", Folder_ItemProp, typeof(System.String), Folder.Get(context), Folder.Direction.ToString(), true));
            // Folder_Item and Computer_Item are read directly with Get and must therefore be
            // bound.
            AddLinkedOjbect("Folder", Folder_Item.Get(context));
            
            Arguments.Add(new ScriptArgument("Computer", Computer_ItemProp, typeof(System.String), Computer.Get(context), Computer.Direction.ToString(), true));
            AddLinkedOjbect("Computer", Computer_Item.Get(context));

            // Passed with type String through the overload that takes no item property.
            Arguments.Add(new ScriptArgument("Recurse", typeof(System.String), Recurse.Get(context), Recurse.Direction.ToString(), true));

            // Result goes last, bound to the context and the Result OutArgument.
            Arguments.Add(new ScriptArgument("Result", typeof(int), context, Result, false));
            ExecuteDebug(Arguments);
        }
    }
}
