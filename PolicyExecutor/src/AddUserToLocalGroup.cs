/*
 * Workflow activity that collects a computer, a user name, a group name and a domain and hands
 * them, with an integer Result output, to the inherited script runner. CacheMetadata checks three
 * of the display strings. Execute turns each value into a string ScriptArgument and records its
 * linked item object under the same name. It then calls ExecuteDebug with the list.
 */
using System.Activities;
using System.Activities.Validation;
using PolicyExecutionEngine;

namespace PolicyExecutor
{
    public sealed class AddUserToLocalGroup : ScriptActivity
    {
        /// <summary>
        /// Each input has four members. The InArgument carries the value, _DisplayArg is what
        /// CacheMetadata validates, _Item is passed to AddLinkedOjbect and _ItemProp goes into the
        /// ScriptArgument.
        /// </summary>
        public InArgument<string> Computer { get; set; }
        public string Computer_DisplayArg { get; set; }
        public InArgument<object> Computer_Item { get; set; }
        public string Computer_ItemProp { get; set; }
        public InArgument<string> UserName { get; set; }
        public string UserName_DisplayArg { get; set; }
        public InArgument<object> UserName_Item { get; set; }
        public string UserName_ItemProp { get; set; }
        public InArgument<string> Domain { get; set; }
        public string Domain_DisplayArg { get; set; }
        public InArgument<object> Domain_Item { get; set; }
        public string Domain_ItemProp { get; set; }
        public InArgument<string> GroupName { get; set; }
        public string GroupName_DisplayArg { get; set; }
        public InArgument<object> GroupName_Item { get; set; }
        public string GroupName_ItemProp { get; set; }
        

        public AddUserToLocalGroup()
            : base()
        {
            this.DisplayName = "Add User To Local Group";
        }

        /// <summary>
        /// Programmatically set the metadata (arguments and variables)
        /// </summary>
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            // Only computer, user name and group are checked here, so an empty Domain is still
            // passed on in Execute. The label is "User Name" with a space, while Execute uses the
            // key "UserName".
            ValidateRequiredString(metadata, @"User Name", this.UserName_DisplayArg);

            ValidateRequiredString(metadata, @"GroupName", this.GroupName_DisplayArg);

            ValidateRequiredString(metadata, @"Computer", this.Computer_DisplayArg);

        }

        protected override void Execute(NativeActivityContext context)
        {
             System.Collections.Generic.List<ScriptArgument> lstArgs = new System.Collections.Generic.List<ScriptArgument>();
             // The run-parameter dictionary is base-class state. Clearing it at the start of each
             // Execute means nothing from an earlier run of the same instance stays in it.
             base.m_dicRunParameters.Clear();

            // Some custom activities have their own script code that does not use Directory Search - the best ScriptArgument is of type string
            lstArgs.Add(new ScriptArgument("Computer", this.Computer_ItemProp, typeof(string), this.Computer.Get(context), this.Computer.Direction.ToString(), true));
            // The linked object uses the same key "Computer" as the ScriptArgument above, so keep
            // the two strings in step when renaming either one.
            AddLinkedOjbect("Computer", this.Computer_Item.Get(context));

            lstArgs.Add(new ScriptArgument("UserName", this.UserName_ItemProp, typeof(string), this.UserName.Get(context), this.UserName.Direction.ToString(), true));
            AddLinkedOjbect("UserName", this.UserName_Item.Get(context));
            
            lstArgs.Add(new ScriptArgument("GroupName", this.GroupName_ItemProp, typeof(string), this.GroupName.Get(context), this.GroupName.Direction.ToString(), true));
            AddLinkedOjbect("GroupName", this.GroupName_Item.Get(context));

            lstArgs.Add(new ScriptArgument("Domain", this.Domain_ItemProp, typeof(string), this.Domain.Get(context), this.Domain.Direction.ToString(), true));
            AddLinkedOjbect("Domain", this.Domain_Item.Get(context));

            // Some custom activities have their own script code that needs to return a value
            lstArgs.Add(new ScriptArgument("Result", typeof(int), context, this.Result));
    
            // Hands the finished list, four string inputs followed by the Result output, to the
            // inherited ExecuteDebug.
            ExecuteDebug(lstArgs);
        }
    }
}
