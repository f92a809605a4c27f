/*
 * Workflow activity that passes a computer, a domain and a user name to ExecuteDebug, and binds
 * Result and a string Conditional as outputs. CacheMetadata requires all three strings. Execute
 * adds them in the order computer, domain, user, each with its linked item object. The user input
 * is renamed on the way.
 */
using System;
using System.Activities;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public sealed class IsUserLoggedOn : ScriptActivity
    {
        public IsUserLoggedOn()
        {
            DisplayName = "Is User Logged On";
        }

        //Variables
        public InArgument<System.String> Computer { get; set; }
        /// <summary>
        /// Display text for Computer, checked by ValidateRequiredString as the last of the three.
        /// </summary>
        public System.String Computer_DisplayArg { get; set; }
        public InArgument<System.Object> Computer_Item { get; set; }
        public System.String Computer_ItemProp { get; set; }

        public InArgument<System.String> Domain { get; set; }
        public System.String Domain_DisplayArg { get; set; }
        public InArgument<System.Object> Domain_Item { get; set; }
        public System.String Domain_ItemProp { get; set; }

        public InArgument<System.String> User { get; set; }
        public System.String User_DisplayArg { get; set; }
        public InArgument<System.Object> User_Item { get; set; }
        /// <summary>
        /// Item property name for User, passed along with the value under the argument name
        /// "UserName".
        /// </summary>
        public System.String User_ItemProp { get; set; }

        //Outputs
        public OutArgument<System.String> Conditional { get; set; }
        

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            // Validation runs in the order Domain, User, Computer and uses the property name
            // "User", while Execute passes the argument as "UserName".
            ValidateRequiredString(metadata, "Domain", Domain_DisplayArg);
            ValidateRequiredString(metadata, "User", User_DisplayArg);
            ValidateRequiredString(metadata, "Computer", Computer_DisplayArg);
        }
    
        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> Arguments = new List<ScriptArgument>();
            this.m_dicRunParameters.Clear();    // force parameters to be rebuilt

            //Add arguments to list
            Arguments.Add(new ScriptArgument("Computer", Computer_ItemProp, typeof(System.String), Computer.Get(context), Computer.Direction.ToString(), true));
            // Computer_Item must be bound, since Get is called on it directly.
            AddLinkedOjbect("Computer", Computer_Item.Get(context));
            
            Arguments.Add(new ScriptArgument("Domain", Domain_ItemProp, typeof(System.String), Domain.Get(context), Domain.Direction.ToString(), true));
            AddLinkedOjbect("Domain", Domain_Item.Get(context));

            // The User value is sent as "UserName", and its linked object is recorded under that
            // same name so the two stay paired.
            Arguments.Add(new ScriptArgument("UserName", User_ItemProp, typeof(System.String), User.Get(context), User.Direction.ToString(), true));
            AddLinkedOjbect("UserName", User_Item.Get(context));
            
            Arguments.Add(new ScriptArgument("Result", typeof(int), context, Result, false));
            // Conditional is added after Result, unlike activities that end with Result.
            Arguments.Add(new ScriptArgument("Conditional", typeof(System.String), context, Conditional, false));
            ExecuteDebug(Arguments);
        }
    }
}
