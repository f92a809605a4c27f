/*
 * Activity with no user inputs. It passes the inherited AssemblyName value, the ShareList
 * collection output and the int Result output to ExecuteDebug.
 */
using System.Activities;
using System.Collections.Generic;
namespace PolicyExecutor
{

    public sealed class ListNetworkShares : ScriptActivity
    {
        public OutArgument<IEnumerable<object>> ShareList { get; set; }

        public ListNetworkShares()
        {
            this.DisplayName = "List Network Shares";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
        }




        protected override void Execute(NativeActivityContext context)
        {
            #region Context Data
            // Build the script arguments.
            List<ScriptArgument> drivers = new List<ScriptArgument>();
            m_dicRunParameters.Clear();
            // AssemblyName is inherited from ScriptActivity, not declared here. It is added first,
            // takes no linked item, and is built with two trailing flags, true and false.
            drivers.Add(new ScriptArgument("AssemblyName", typeof(string), AssemblyName.Get(context), AssemblyName.Direction.ToString(), true, false));
            drivers.Add(new ScriptArgument("ShareList", typeof(IEnumerable<object>), context, ShareList, false));
            drivers.Add(new ScriptArgument("Result", typeof(int), context, this.Result, false));
            #endregion
            this.ExecuteDebug(drivers);
        }

    }

}
