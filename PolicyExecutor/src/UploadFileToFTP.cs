/*
 * Workflow activity that collects a host, a user, a password, remote and local file paths and an
 * overwrite flag, and passes them with the integer Result to the inherited ExecuteDebug call. Four
 * string inputs have their display text checked in CacheMetadata. Password and
 * OverwriteExistingFile rely on RequiredArgument, and the overwrite flag defaults to true in the
 * constructor. Execute adds Host, User, Password, RemoteFile, LocalFile and OverwriteExistingFile
 * in that order, then Result.
 */
using System;
using System.Activities;
using System.Collections.Generic;


namespace PolicyExecutor
{
    public sealed class UploadFileToFTP : ScriptActivity
    {
        public InArgument<string> Host { get; set; }
        public string Host_DisplayArg { get; set; }
        public InArgument<object> Host_Item { get; set; }
        public string Host_ItemProp { get; set; }


        public InArgument<string> User { get; set; }
        public string User_DisplayArg { get; set; }
        public InArgument<object> User_Item { get; set; }
        public string User_ItemProp { get; set; }


        /// <summary>
        /// Password has no display or item companions and is not linked to an object in Execute.
        /// </summary>
        [RequiredArgument()]
        public InArgument<string> Password { get; set; }


        public InArgument<string> RemoteFile { get; set; }
        public string RemoteFile_DisplayArg { get; set; }
        public InArgument<object> RemoteFile_Item { get; set; }
        public string RemoteFile_ItemProp { get; set; }


        public InArgument<string> LocalFile { get; set; }
        public string LocalFile_DisplayArg { get; set; }
        public InArgument<object> LocalFile_Item { get; set; }
        public string LocalFile_ItemProp { get; set; }


        /// <summary>
        /// Because the constructor binds this to true, the RequiredArgument error appears only if
        /// that binding is removed.
        /// </summary>
        [RequiredArgument()]
        public InArgument<bool> OverwriteExistingFile { get; set; }

        public UploadFileToFTP()
        {
            DisplayName = "Upload File to FTP";

            // An implicit conversion turns true into a constant InArgument<bool>; a workflow can
            // rebind it to an expression.
            OverwriteExistingFile = true;
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            this.ValidateRequiredString(metadata, "Host", this.Host_DisplayArg);
            this.ValidateRequiredString(metadata, "User", this.User_DisplayArg);
            this.ValidateRequiredString(metadata, "RemoteFile", this.RemoteFile_DisplayArg);
            this.ValidateRequiredString(metadata, "LocalFile", this.LocalFile_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> iaa = new List<ScriptArgument>();

            this.m_dicRunParameters.Clear();
            iaa.Add(new ScriptArgument("Host", this.Host_ItemProp, typeof(string), this.Host.Get(context), this.Host.Direction.ToString(), true));
            this.AddLinkedOjbect("Host", this.Host_Item.Get(context));
            iaa.Add(new ScriptArgument("User", this.User_ItemProp, typeof(string), this.User.Get(context), this.User.Direction.ToString(), true));
            this.AddLinkedOjbect("User", this.User_Item.Get(context));

            // The password read from the context passes through EncryptUtil.Decrypt before being
            // added, with no ItemProp.
            iaa.Add(new ScriptArgument("Password", typeof(string), EncryptUtil.Decrypt(this.Password.Get(context)), this.Password.Direction.ToString(), true));
            
            iaa.Add(new ScriptArgument("RemoteFile", this.RemoteFile_ItemProp, typeof(string), this.RemoteFile.Get(context), this.RemoteFile.Direction.ToString(), true));
            this.AddLinkedOjbect("RemoteFile", this.RemoteFile_Item.Get(context));
            iaa.Add(new ScriptArgument("LocalFile", this.LocalFile_ItemProp, typeof(string), this.LocalFile.Get(context), this.LocalFile.Direction.ToString(), true));
            this.AddLinkedOjbect("LocalFile", this.LocalFile_Item.Get(context));
            // This entry's final constructor flag is false, where every other input in this list
            // passes true.
            iaa.Add(new ScriptArgument("OverwriteExistingFile", typeof(bool), this.OverwriteExistingFile.Get(context), this.OverwriteExistingFile.Direction.ToString(), false));
            iaa.Add(new ScriptArgument("Result", typeof(System.Int32), context, this.Result));

            this.ExecuteDebug(iaa);
        }
    }
}
