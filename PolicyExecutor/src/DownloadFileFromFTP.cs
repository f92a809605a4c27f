/*
 * Collects connection, file and overwrite settings and hands them to the inherited script runner
 * through ExecuteDebug, returning only the integer Result. Host, User, RemoteFile and
 * SaveAsFileName follow the usual pattern of a value plus a linked item and an item-property name,
 * and each is checked for display text at validation. Password and OverwriteExistingFile have no
 * linked item and rely on RequiredArgument instead. The password is decrypted just before it is
 * added.
 */
using System.Activities;
using System.Collections.Generic;


namespace PolicyExecutor
{
    public sealed class DownloadFileFromFTP : ScriptActivity
    {
        public DownloadFileFromFTP()
        {
            this.DisplayName = "Download File from FTP";
            // Sets the default through the implicit bool-to-InArgument conversion, so the required
            // flag is bound to true unless the designer replaces it.
            OverwriteExistingFile = true;
        }

		public InArgument<string> Host { get; set; }
        public string Host_DisplayArg { get; set; }
        public InArgument<object> Host_Item { get; set; }
        public string Host_ItemProp { get; set; }

		public InArgument<string> User { get; set; }
        public string User_DisplayArg { get; set; }
        public InArgument<object> User_Item { get; set; }
        public string User_ItemProp { get; set; }

        /// <summary>
        /// Holds the value in the form EncryptUtil.Decrypt takes; it has no _Item or _ItemProp
        /// companions, so it cannot be linked to an item.
        /// </summary>
        [RequiredArgument]
		public InArgument<string> Password { get; set; }

		public InArgument<string> RemoteFile { get; set; }
        public string RemoteFile_DisplayArg { get; set; }
        public InArgument<object> RemoteFile_Item { get; set; }
        public string RemoteFile_ItemProp { get; set; }

		public InArgument<string> SaveAsFileName { get; set; }
        public string SaveAsFileName_DisplayArg { get; set; }
        public InArgument<object> SaveAsFileName_Item { get; set; }
        public string SaveAsFileName_ItemProp { get; set; }

        [RequiredArgument]
		public InArgument<bool> OverwriteExistingFile { get; set; }
        
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "Host", Host_DisplayArg);
            ValidateRequiredString(metadata, "User", User_DisplayArg);
            ValidateRequiredString(metadata, "RemoteFile", RemoteFile_DisplayArg);
            // The label "SaveAs" differs from the property name SaveAsFileName; Password and
            // OverwriteExistingFile are not checked here.
            ValidateRequiredString(metadata, "SaveAs", SaveAsFileName_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> inputParameters = new List<ScriptArgument>();

            m_dicRunParameters.Clear();
            inputParameters.Add(new ScriptArgument("Host", Host_ItemProp, typeof(string), Host.Get(context), Host.Direction.ToString(), true));
            AddLinkedOjbect("Host", Host_Item.Get(context));

            inputParameters.Add(new ScriptArgument("User", User_ItemProp, typeof(string), User.Get(context), User.Direction.ToString(), true));
            AddLinkedOjbect("User", User_Item.Get(context));

            // Decrypted at run time and passed through the overload that has no item-property
            // name.
            inputParameters.Add(new ScriptArgument("Password", typeof(string), EncryptUtil.Decrypt(Password.Get(context)), Password.Direction.ToString(), true));

            inputParameters.Add(new ScriptArgument("RemoteFile", RemoteFile_ItemProp, typeof(string), RemoteFile.Get(context), RemoteFile.Direction.ToString(), true));
            AddLinkedOjbect("RemoteFile", RemoteFile_Item.Get(context));

            inputParameters.Add(new ScriptArgument("SaveAsFileName", SaveAsFileName_ItemProp, typeof(string), SaveAsFileName.Get(context), SaveAsFileName.Direction.ToString(), true));
            AddLinkedOjbect("SaveAsFileName", SaveAsFileName_Item.Get(context));

            // The overwrite flag goes in as a bool and is the only input here passed with false as
            // the last argument.
            inputParameters.Add(new ScriptArgument("OverwriteExistingFile", typeof(bool), OverwriteExistingFile.Get(context), OverwriteExistingFile.Direction.ToString(), false));

            inputParameters.Add(new ScriptArgument("Result", typeof(int), context, Result));

            ExecuteDebug(inputParameters);
        }
    }
}
