/*
 * Workflow activity that sends a user DN, a group DN and a domain to a script run, with the
 * inherited AssemblyName and Result. CacheMetadata requires all three values and also validates
 * the domain through ActiveDirectoryUtil. Execute cleans spaces from the domain with
 * ActiveDirectoryUtil.CleanDNSpaces before passing it on. It registers each input's linked object
 * and calls ExecuteDebug.
 */
using System.Activities;

namespace PolicyExecutor
{
    public sealed class RemoveADGroupMember : ScriptActivity
    {
        public RemoveADGroupMember()
        {
            DisplayName = "Remove Member from AD Group";
        }

       public InArgument<string> UserDN { get; set; }
       public string UserDN_DisplayArg { get; set; }
       public InArgument<object> UserDN_Item { get; set; }
       public string UserDN_ItemProp { get; set; }
       public InArgument<string> Domain { get; set; }
       public string Domain_DisplayArg { get; set; }
       public InArgument<object> Domain_Item { get; set; }
       public string Domain_ItemProp { get; set; }
       public InArgument<string> GroupDN { get; set; }
       public string GroupDN_DisplayArg { get; set; }
       public InArgument<object> GroupDN_Item { get; set; }
       public string GroupDN_ItemProp { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            // The labels "User" and "Group" differ from the property names UserDN and GroupDN.
            // They match the argument names used in Execute.
            ValidateRequiredString(metadata, "User", UserDN_DisplayArg);
            ValidateRequiredString(metadata, "Group", GroupDN_DisplayArg);
            ValidateRequiredString(metadata, "Domain", Domain_DisplayArg);
            // On top of the empty check, the bound Domain argument and the activity's display name
            // go to ActiveDirectoryUtil for domain-name validation.
            ActiveDirectoryUtil.ValidateDomainNameArgument(metadata, Domain, DisplayName);
        }

        protected override void Execute(NativeActivityContext context)
        {
            var scriptArgs = new System.Collections.Generic.List<ScriptArgument>();

            // Cleared before linked objects are registered, so this run's dictionary starts empty.
            m_dicRunParameters.Clear();

            scriptArgs.Add(new ScriptArgument("User", UserDN_ItemProp, typeof(string), UserDN.Get(context), UserDN.Direction.ToString(), true));
            AddLinkedOjbect("User", UserDN_Item.Get(context));
            scriptArgs.Add(new ScriptArgument("Group", GroupDN_ItemProp, typeof(string), GroupDN.Get(context), GroupDN.Direction.ToString(), true));
            AddLinkedOjbect("Group", GroupDN_Item.Get(context));
            // The domain passes through ActiveDirectoryUtil.CleanDNSpaces before it is stored, so
            // the script gets the cleaned text and not the raw input.
            scriptArgs.Add(new ScriptArgument("Domain", Domain_ItemProp, typeof(string), ActiveDirectoryUtil.CleanDNSpaces(Domain.Get(context)), Domain.Direction.ToString(), true));
            AddLinkedOjbect("Domain", Domain_Item.Get(context));
            // AssemblyName is not declared in this class, so it comes from the base type. It uses
            // an overload with an extra trailing false and has no linked object.
            scriptArgs.Add(new ScriptArgument("AssemblyName", typeof(string), AssemblyName.Get(context), AssemblyName.Direction.ToString(), true, false));
            scriptArgs.Add(new ScriptArgument("Result", typeof(int), context, Result, false));

            ExecuteDebug(scriptArgs);
        }
    }
}
