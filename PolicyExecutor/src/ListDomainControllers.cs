using System.Activities;

namespace PolicyExecutor
{
    /// <summary>
    /// This policy activity will list the domain controllers of a domain.
    /// </summary>
    public sealed class ListDomainControllers : ScriptActivity
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public ListDomainControllers()
            : base()
        {
            DisplayName = "List Domain Controllers";
        }

        /// <summary>
        /// Display text, linked object and item property for Domain; the display text is required.
        /// </summary>
        public InArgument<string> Domain { get; set; }
        public string Domain_DisplayArg { get; set; }
        public InArgument<object> Domain_Item { get; set; }
        public string Domain_ItemProp { get; set; }

        /// <summary>
        /// Filled by the script with a sequence of untyped objects, one per server found.
        /// </summary>
        public OutArgument<System.Collections.Generic.IEnumerable<object>> ServerList { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            // add required args and delegates
            ValidateRequiredString(metadata, "Domain", Domain_DisplayArg);
            // The domain must also pass the Active Directory name check, not just be non-empty.
            ActiveDirectoryUtil.ValidateDomainNameArgument(metadata, Domain, DisplayName);
        }

        /// <summary>
        /// Update the host environment with this information so the script can be properly run.
        /// </summary>
        protected override void Execute(NativeActivityContext context)
        {
            var arguments = new System.Collections.Generic.List<ScriptArgument>();
            // Clears parameters left from a previous run of this activity instance.
            m_dicRunParameters.Clear();

            // Perform argument explcitly provided in the data
            arguments.Add(new ScriptArgument("Domain", Domain_ItemProp, typeof(string), ActiveDirectoryUtil.CleanDNSpaces(Domain.Get(context)), Domain.Direction.ToString(), true));
            AddLinkedOjbect("Domain", Domain_Item.Get(context));
            // AssemblyName comes from the base class and is passed with an extra trailing false.
            arguments.Add(new ScriptArgument("AssemblyName", typeof(string), AssemblyName.Get(context), AssemblyName.Direction.ToString(), true, false));
            arguments.Add(new ScriptArgument("Result", typeof(int), context, Result, false));
            // ServerList is added after Result; both are outputs written back into the workflow
            // context.
            arguments.Add(new ScriptArgument("ServerList", typeof(System.Collections.Generic.IEnumerable<object>), context, ServerList, false));

            ExecuteDebug(arguments);
        }
    }
}
