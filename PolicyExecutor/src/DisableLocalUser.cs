using System.Activities;
using System.Collections.Generic;

namespace PolicyExecutor
{
    /// <summary>
    /// This policy activity will disable a local user account.
    /// </summary>
    public sealed class DisableLocalUser : ScriptActivity
    {
        /// <summary>
        /// Login ID of the local user
        /// </summary>
        public InArgument<string> UserName { get; set; }
        /// <summary>
        /// Display text, linked object and item property for UserName; the display text is
        /// required.
        /// </summary>
        public string UserName_DisplayArg { get; set; }
        public InArgument<object> UserName_Item { get; set; }
        public string UserName_ItemProp { get; set; }

        /// <summary>
        /// Default constructor
        /// </summary>
        public DisableLocalUser()
            : base()
        {
            // The display name also labels this activity in validation messages.
            DisplayName = "Disable Local User";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            // Fails validation when no user name was entered, so the script is never run without a
            // target.
            ValidateRequiredString(metadata, "UserName", UserName_DisplayArg);
        }

        /// <summary>
        /// Update the host environment with this information so the script can be properly run.
        /// </summary>
        protected override void Execute(NativeActivityContext context)
        {
            var arguments = new List<ScriptArgument>();
            // Clears parameters left from a previous run of this activity instance.
            m_dicRunParameters.Clear();

            // User name
            arguments.Add(new ScriptArgument("UserName", UserName_ItemProp, typeof(string), UserName.Get(context), UserName.Direction.ToString(), true));
            // The linked object is keyed by "UserName" so it pairs with the argument added above.
            AddLinkedOjbect("UserName", UserName_Item.Get(context));

            // Perform argument explcitly provided in the data
            arguments.Add(new ScriptArgument("Result", typeof(int), context, Result, false));

            // The user name and Result are the only arguments passed to the script.
            ExecuteDebug(arguments);
        }
    }
}
