/*
 * Defines the base for name-indexed trees of group and computer nodes. The constructor stores the
 * root and asks the subclass for both dictionaries. The public accessors only read those maps and
 * return null for unknown names.
 */
using System;
using System.Collections.Generic;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using Microsoft.UpdateServices.Administration;
using WSUSManager;
using Debug = System.Diagnostics.Debug;
using log4net.Plugin;

namespace WSUSManager
{
    abstract class PatchTree
    {
        #region private members

        protected Dictionary<String, GroupNode> m_Groups;
        protected Dictionary<String, ComputerNode> m_Computers;
        protected GroupNode m_Root;

        #endregion

        protected abstract Dictionary<String, GroupNode> PopulateGroups ();

        protected abstract Dictionary<String, ComputerNode> PopulateComputers();

        /// <summary>
        /// Both overrides run before any derived constructor body, so they cannot rely on fields
        /// the subclass sets in its own constructor.
        /// </summary>
        protected PatchTree(GroupNode root)
        {
            m_Root = root;
            m_Groups = PopulateGroups();
            m_Computers = PopulateComputers();
        }

        public GroupNode Root
        {
           get{ return m_Root;}
        }
        public GroupNode GetGroup( String groupName)
        {
            if (!m_Groups.ContainsKey(groupName))
                return null;
            return m_Groups[groupName];
        }

        public ComputerNode GetComputer(String computerName)
        {
            if (!m_Computers.ContainsKey(computerName))
                return null;
            return m_Computers[computerName];
        }

        public IEnumerable<ComputerNode > GetComputers()
        {
            // The values are yielded lazily from the live dictionary, so adding or removing
            // computers while a caller is still enumerating makes the enumerator throw
            // InvalidOperationException.
            foreach (ComputerNode node in m_Computers.Values)
            {
                yield return node;
            }
        }

       
    }
}
