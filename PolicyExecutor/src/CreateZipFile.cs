/*
 * Workflow activity that collects a target zip file name, the files to include and a recurse flag,
 * and hands them to ExecuteDebug as an ordered list of ScriptArgument objects. CacheMetadata
 * checks that the two string inputs are supplied. Execute reads each input from the activity
 * context, records its linked item object under the same name, and adds the Result output last.
 */
using System;
using System.Activities;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public sealed class CreateZipFile : ScriptActivity
    {
        public CreateZipFile()
        {
            DisplayName = "Create Zip File";
            // Recurse defaults to true through the implicit bool-to-InArgument conversion. A value
            // set in the designer replaces it.
            this.Recurse = true;
        }

        //Variables
        public InArgument<System.String> FileName { get; set; }
        /// <summary>
        /// Each input comes as a set: the argument value, display text used by validation, a linked
        /// item object and an item property name passed into the ScriptArgument.
        /// </summary>
        public System.String FileName_DisplayArg { get; set; }
        public InArgument<System.Object> FileName_Item { get; set; }
        public System.String FileName_ItemProp { get; set; }

        public InArgument<System.String> Files { get; set; }
        public System.String Files_DisplayArg { get; set; }
        public InArgument<System.Object> Files_Item { get; set; }
        public System.String Files_ItemProp { get; set; }

        public InArgument<System.Boolean> Recurse { get; set; }
        public InArgument<System.Object> Recurse_Item { get; set; }

        /// <summary>
        /// The base metadata is cached first, then FileName and Files are checked by name against
        /// their display text.
        /// </summary>
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "FileName", FileName_DisplayArg);
            ValidateRequiredString(metadata, "Files", Files_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {

            List<ScriptArgument> Arguments = new List<ScriptArgument>();
            this.m_dicRunParameters.Clear();    // force parameters to be rebuilt

            //Add arguments to list
            Arguments.Add(new ScriptArgument("FileName", FileName_ItemProp, typeof(System.String), FileName.Get(context), FileName.Direction.ToString(), true));
            // Every _Item argument is read with Get, so each one must be bound before the activity
            // runs.
            AddLinkedOjbect("FileName", FileName_Item.Get(context));
            
            Arguments.Add(new ScriptArgument("Files", Files_ItemProp, typeof(System.String), Files.Get(context), Files.Direction.ToString(), true));
            AddLinkedOjbect("Files", Files_Item.Get(context));

            // Recurse has no item property, so it uses the ScriptArgument overload without one,
            // and its type is given as String.
            Arguments.Add(new ScriptArgument("Recurse", typeof(System.String), Recurse.Get(context), Recurse.Direction.ToString(), true));
            AddLinkedOjbect("Recurse", Recurse_Item.Get(context));

            // Outputs are built from the context and the OutArgument rather than from a read
            // value.
            Arguments.Add(new ScriptArgument("Result", typeof(int), context, Result, false));
            ExecuteDebug(Arguments);
        }
    }
}
