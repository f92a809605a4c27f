/*
 * Stops a Windows service by name, optionally forcing it and disabling it. Force and Disable
 * default to false in the constructor. Execute passes the service with its item property and
 * linked item, then both flags, and runs through ExecuteDebug with the integer Result.
 */
using System.Activities;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public sealed class StopService : ScriptActivity
    {
        public InArgument<string> Service { get; set; }
		public string Service_DisplayArg{ get; set; }
		public InArgument<object> Service_Item { get; set; }
		public string Service_ItemProp { get; set; }
        public InArgument<bool> Force { get; set; }
        public InArgument<bool> Disable { get; set; }

        public OutArgument<string> _Result { get; set; }

        public StopService()
        {
            // A bool converts implicitly to InArgument<bool>, so an unbound flag reads as false at
            // run time.
            Force = false;
            Disable = false;
            this.DisplayName = "Stop Service";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            // Only Service is checked; Force and Disable always have their defaults.
            ValidateRequiredString(metadata, "Service", Service_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> objArgs;
            objArgs = new List<ScriptArgument>();
            m_dicRunParameters.Clear();
            // Result is added before the inputs here, unlike the sibling activities.
            objArgs.Add(new ScriptArgument("Result", typeof(int), context, this.Result));
            objArgs.Add(new ScriptArgument("Service", Service_ItemProp, typeof(string), this.Service.Get(context), this.Service.Direction.ToString(), true));
			this.AddLinkedOjbect("Service", Service_Item.Get(context));
			// The flags are bool values but are declared to the script argument as string.
			objArgs.Add(new ScriptArgument("Force", typeof(string), Force.Get(context), Force.Direction.ToString(), true));
            objArgs.Add(new ScriptArgument("Disable", typeof(string), Disable.Get(context), Disable.Direction.ToString(), true));
            this.ExecuteDebug(objArgs);
        }
    }
}
