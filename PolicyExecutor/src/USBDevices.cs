/*
 * Has no inputs. Execute clears m_dicRunParameters, adds the device collection and Result outputs,
 * and calls ExecuteDebug. Software, declared alongside, is a plain holder of three string
 * properties with no logic.
 */
using System;
using System.Collections.Generic;
using System.Activities;

namespace PolicyExecutor
{
    public sealed class USBDevices : ScriptActivity
    {
        public USBDevices()
            : base()
        {
            DisplayName = "USB Devices Information";
        }
        /// <summary>
        /// A collection output typed IEnumerable&lt;Object&gt;, the same type given to its entry.
        /// </summary>
        public OutArgument<IEnumerable<object>> USBDevicesInfo { get; set; }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lst = new List<ScriptArgument>();

            m_dicRunParameters.Clear();
            lst.Add(new ScriptArgument(
                Name: "USBDevicesInfo",
                Type: typeof(System.Collections.Generic.IEnumerable<System.Object>),
                context: context,
                arg: USBDevicesInfo,
                isInArgument: false));        

            lst.Add(new ScriptArgument(
                Name: "Result",
                Type: typeof(System.Int32),
                context: context,
                arg: this.Result,
                isInArgument: false));            

            ExecuteDebug(
                execArgs: lst);
        }
    }
    /// <summary>
    /// Has an explicit public parameterless constructor. All three properties are strings,
    /// SilentUninstallAvailable included, rather than a bool.
    /// </summary>
    public class Software
    {
        public Software() { }
        public string Name { get; set; }
        public string Version { get; set; }
        public string SilentUninstallAvailable { get; set; }
    }
}
