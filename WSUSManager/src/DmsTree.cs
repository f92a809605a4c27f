/*
 * Builds a name-indexed copy of a group hierarchy rooted at a SystemNode. The base constructor
 * first installs the empty maps from the two overrides. The DmsTree constructor then registers the
 * root and walks child groups depth-first, filling the maps that the PatchTree lookups read.
 */
using System;
using System.Collections.Generic;
using dradaria.agent.framework.serverproxy;

namespace WSUSManager
{
    class DmsTree : PatchTree
    {
        public DmsTree(GroupNode root)
            : base(root)
        {
            // This runs after the base constructor has set m_Groups, so the map already exists.
            // The root goes only into m_Groups, never into m_Computers.
            m_Groups.Add(root.Name, root);
            Populate(root);
        }
        #region override base methods
        protected override Dictionary<String, ComputerNode> PopulateComputers()
        {
            Dictionary<String, ComputerNode> computers = new Dictionary<String, ComputerNode>();
            return computers;
        }

        protected override Dictionary<String, GroupNode> PopulateGroups()
        {
            Dictionary<String, GroupNode> groups = new Dictionary<string, GroupNode>();
            return groups;
        }
        #endregion 

        #region private methods
        private void Populate(GroupNode node)
        {
            foreach (ComputerNode comp in node.GetChildComputers())
            {
                if (!m_Computers.ContainsKey(comp.Name))
                {
                    m_Computers.Add(comp.Name, comp);
                }
            }
            foreach(GroupNode grNode in node.GetChildGroups())
            {
                // Names are the keys, so when two nodes share a name the first one reached stays.
                // A duplicate group is still descended into, so its children are indexed.
                if (!m_Groups.ContainsKey(grNode.Name))
                {
                    m_Groups.Add(grNode.Name, grNode);
                }
                Populate(grNode);
            }
        }
   
       
        #endregion
        public static DmsTree MakeDmsTree(T_Config config)
        {
            SystemNode dmsroot = new SystemNode("System", config);
            return new DmsTree(dmsroot);
        }
    }
}
