/*
 * Collects GenericCommand objects, and SendCommands passes each one's Items in insertion order to
 * the approvals manager singleton; ToString wraps the commands' text in Request tags.
 */
using dradaria.agent.framework.PatchManagement.Managers;
using dradaria.agent.framework.PatchManagement.Objects;
using dradaria.agent.framework.util;
using System;
using System.Collections.Generic;
using System.Security;

namespace dradaria.agent.framework.serverproxy
{
    public class PatchServerMessageCmd
    {
        private List<GenericCommand> commandList;

        public PatchServerMessageCmd()
        {
            commandList = new List<GenericCommand>();
        }

        public bool Contains(GenericCommand cmd)
        {
            return commandList.Contains(cmd);
        }

        public void Add(GenericCommand cmd)
        {
            ArgumentValidation.CheckForNullReference(cmd, "cmd");

            commandList.Add(cmd);
        }

        public void Remove(GenericCommand cmd)
        {
            ArgumentValidation.CheckForNullReference(cmd, "cmd");

            // List.Remove drops only the first equal entry and ignores one that is absent.
            commandList.Remove(cmd);
        }

        public void SendCommands()
        {
            // Commands are processed one at a time, and ProcessApprovals logs and swallows its own
            // failures, so one bad command does not stop the rest.
            foreach (GenericCommand i in commandList)
            {
                ApprovalsMngr.Instance.ProcessApprovals(i.Items);
            }
        }

        public override string ToString()
        {
            string s = "<Request>";
            foreach (GenericCommand command in commandList)
                s += command;
            s += "</Request>";
            return s;
        }
    }
}
