/*
 * Turns a return code of an automation policy run into a sentence for the result. Codes in the
 * table get a fixed text, int.MinValue gets a "did not complete" text, and any other code is
 * reported as the policy's own exit code. One shared instance holds the table, which the private
 * constructor fills once and which is only read afterwards; each lookup can also log the code and
 * the text it chose.
 */
using System;
using System.Collections.Generic;
using dradaria.agent.framework;

namespace dradaria.agent.module.RemoteExecutionModule.Automation
{
    /// <summary>
    /// Text for the server of a failed automation policy: the error codes of the automation
    /// engine (31001-31014) have their own description; any other code is the exit code of the
    /// policy itself.
    /// </summary>
    public class AutomationManagerErrorMapping
    {
        /// <summary>
        /// The only instance, since the constructor is private and no other code makes one.
        /// </summary>
        public static readonly AutomationManagerErrorMapping Instance = new AutomationManagerErrorMapping();

        private readonly Dictionary<int, string> descriptions = new Dictionary<int, string>();

        private AutomationManagerErrorMapping()
        {
            descriptions[31001] = "The automation engine could not initialize its data provider.";
            descriptions[31002] = "The automation engine could not be initialized.";
            descriptions[31003] = "No automation policy was named.";
            descriptions[31004] = "The automation policy could not be fetched.";
            descriptions[31005] = "The data provider of the automation engine is not initialized.";
            descriptions[31006] = "The automation policy failed with an unexpected error.";
            descriptions[31007] = "The automation policy instance was not found.";
            descriptions[31008] = "The automation policy file could not be read.";
            descriptions[31009] = "The arguments of the automation policy could not be built.";
            descriptions[31010] = "An argument value of the automation policy could not be read.";
            descriptions[31011] = "This agent does not support the version of the automation policy.";
            descriptions[31012] = "The parameters do not match the automation policy.";
            descriptions[31013] = "The automation policy could not be created.";
            descriptions[31014] = "PowerShell is not installed on this machine.";
        }

        /// <summary>
        /// The description of the code; int.MinValue means the policy gave no exit code.
        /// </summary>
        public string GetErrorDescription(int returnCode, AgentLog logger)
        {
            string description;
            // Example: 31014 finds the PowerShell text here, while 5 misses and becomes "The
            // automation policy failed with exit code 5."
            if (!descriptions.TryGetValue(returnCode, out description))
            {
                // int.MinValue is checked only after the table lookup misses, and no table key
                // equals it.
                description = returnCode == int.MinValue
                    ? "The automation policy did not complete."
                    : string.Format("The automation policy failed with exit code {0}.", returnCode);
            }
            // Logging is optional: a null logger skips it, and the description is still returned.
            if (logger != null && logger.IsInfoEnabled)
            {
                logger.InfoFormat("Automation policy result {0}: {1}", returnCode, description);
            }
            return description;
        }
    }
}
