/*
 * Imports a registry file whose path comes from the RegistryFile argument. CacheMetadata demands
 * designer text for the file. Execute passes the path with its item property, links the bound
 * item, adds the integer Result and runs through ExecuteDebug.
 */
using System.Activities;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public sealed class ImportRegistryFile : ScriptActivity
    {
        public InArgument<string> RegistryFile { get; set; }
		public string RegistryFile_DisplayArg{ get; set; }
		public InArgument<object> RegistryFile_Item { get; set; }
		public string RegistryFile_ItemProp { get; set; }
        public ImportRegistryFile()
        {
            this.DisplayName = "Import Registry File";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            // An empty RegistryFile_DisplayArg produces a validation error before the workflow can
            // run.
            ValidateRequiredString(metadata, "RegistryFile", RegistryFile_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> objArgs;
            objArgs = new List<ScriptArgument>();
            m_dicRunParameters.Clear();
			// The file path is read from the context at run time, so it can come from a variable
			// rather than a literal.
			objArgs.Add(new ScriptArgument("RegistryFile", RegistryFile_ItemProp, typeof(string), RegistryFile.Get(context), RegistryFile.Direction.ToString(), true));
			this.AddLinkedOjbect("RegistryFile", RegistryFile_Item.Get(context));
			objArgs.Add(new ScriptArgument("Result", typeof(int), context, this.Result));
            this.ExecuteDebug(objArgs);
        }
    }
}
