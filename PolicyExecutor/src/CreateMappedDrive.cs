/*
 * Workflow activity that passes a drive, a share path, optional credentials and a persist flag to
 * the inherited ExecuteDebug, and reads back an int Result. Drive and Share are required twice
 * over: by RequiredArgument and by ValidateRequiredString in CacheMetadata. Drive, Share and
 * UserName can each carry a linked item registered by name through AddLinkedOjbect. Password has
 * no linked item and is held as ciphertext until the arguments are built.
 */
using System;
using System.Activities;
using System.Collections.Generic;
namespace PolicyExecutor
{
    public sealed class CreateMappedDrive : ScriptActivity
    {
        [RequiredArgument]
        public InArgument<String> Drive { get; set; }
        public string Drive_DisplayArg { get; set; }
        public InArgument<object> Drive_Item { get; set; }
        public string Drive_ItemProp { get; set; }

        [RequiredArgument]
        public InArgument<String> Share { get; set; }
        public string Share_DisplayArg { get; set; }
        public InArgument<object> Share_Item { get; set; }
        public string Share_ItemProp { get; set; }
        public InArgument<String> UserName { get; set; }
        public string UserName_DisplayArg { get; set; }
        public InArgument<object> UserName_Item { get; set; }
        public string UserName_ItemProp { get; set; }
        public InArgument<string> Password { get; set; }

        [RequiredArgument]
        public InArgument<bool> Persist { get; set; }

        public CreateMappedDrive()
        {
            this.DisplayName = "Create Mapped Drive";
            // Gives the required Persist argument a literal default of false, so a newly placed
            // activity satisfies RequiredArgument without the user binding it.
            Persist = false;
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "Drive", Drive_DisplayArg);
            ValidateRequiredString(metadata, "Share", Share_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            #region Context Data
            // Build the script arguments.
            List<ScriptArgument> drivers = new List<ScriptArgument>();
            m_dicRunParameters.Clear();
            drivers.Add(new ScriptArgument("Drive", Drive_ItemProp, typeof(String), Drive.Get(context), Drive.Direction.ToString(), true));
            AddLinkedOjbect("Drive", Drive_Item.Get(context));

            drivers.Add(new ScriptArgument("Share", Share_ItemProp, typeof(String), Share.Get(context), Share.Direction.ToString(), true));
            AddLinkedOjbect("Share", Share_Item.Get(context));

            // UserName is optional: it has no RequiredArgument attribute and no CacheMetadata
            // check.
            drivers.Add(new ScriptArgument("UserName", UserName_ItemProp, typeof(string), UserName.Get(context), UserName.Direction.ToString(), true));
            AddLinkedOjbect("UserName", UserName_Item.Get(context));
            // The stored text is Base64 ciphertext from EncryptUtil. Decrypt turns null or empty
            // into an empty string, so an unset Password reaches the script as empty rather than
            // null. Unlike the other inputs, it passes no item property name.
            drivers.Add(new ScriptArgument("Password", typeof(string), EncryptUtil.Decrypt(Password.Get(context)), Password.Direction.ToString(), false));
            drivers.Add(new ScriptArgument("Persist", typeof(bool), Persist.Get(context), Persist.Direction.ToString(), true));

            drivers.Add(new ScriptArgument("Result", typeof(int), context, this.Result, false));

            #endregion
            this.ExecuteDebug(drivers);
        }

    }
}
