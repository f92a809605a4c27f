/*
 * Models WSUS computer target groups and computers as a tree of named nodes over the WSUS
 * Administration API. TreeNode supplies the name and child enumeration, and GroupNode adds parent,
 * child-group and child-computer lookups. WsusGroup and WsusComputer wrap the live server objects.
 * Children and parents are not stored: each enumeration asks the server object and then maps every
 * result to a node through WsusTree.Instance, by group name or by computer Id. Remove acts on the
 * server itself.
 */
using System.Collections.Generic;
using Microsoft.UpdateServices.Administration;

namespace WSUSManager
{
    abstract class TreeNode
    {
        protected string m_Name;

        protected TreeNode(string Name) 
        {
            m_Name = Name;
        }

        public string Name
        {
            get { return m_Name; }
        }

        public override string ToString()
        {
            return m_Name;
        }

        public abstract IEnumerable<TreeNode> GetChildren();

        public abstract void Remove();
    }

    abstract class GroupNode : TreeNode
    {
        protected GroupNode(string Name)
            : base(Name) { }

        /// <summary>
        /// The default check walks GetChildGroups and compares with ==, which is an exact,
        /// case-sensitive match.
        /// </summary>
        public virtual bool ContainsGroup(string groupName)
        {
            foreach (GroupNode tempGrp in GetChildGroups())
            {
                if (tempGrp.Name == groupName)
                    return true;
            }
            return false;
        }

        public virtual bool ContainsComputer(string computerName)
        {
            foreach (ComputerNode tempComp in GetChildComputers())
            {
                if (tempComp.Name == computerName)
                    return true;
            }
            return false;
        }

        public abstract GroupNode GetParent();

        public abstract IEnumerable<GroupNode> GetChildGroups();

        public abstract IEnumerable<ComputerNode> GetChildComputers();

        /// <summary>
        /// Lazy iterator: groups are yielded before computers, and no server call happens until the
        /// caller starts enumerating.
        /// </summary>
        public override IEnumerable<TreeNode> GetChildren()
        {
            foreach (GroupNode group in GetChildGroups())
            {
                yield return group;
            }

            foreach (ComputerNode comp in GetChildComputers())
            {
                yield return comp;
            }
        }

    }

    class WsusGroup : GroupNode
    {
        private IComputerTargetGroup m_WsusGroup;

        public WsusGroup(IComputerTargetGroup wsusGroup) : base(wsusGroup.Name)
        {
            m_WsusGroup = wsusGroup;
        }

        public IComputerTargetGroup IComputerTargetGroup
        {
            get { return m_WsusGroup; }
        }
        public override GroupNode GetParent()
        {
            IComputerTargetGroup parent = m_WsusGroup.GetParentTargetGroup();
            // The parent node is found by name in WsusTree, so group names act as the lookup key.
            return WsusTree.Instance.GetGroup(parent.Name);
        }

        public override IEnumerable<GroupNode> GetChildGroups()
        {
            foreach (IComputerTargetGroup group in m_WsusGroup.GetChildTargetGroups())
            {
                yield return WsusTree.Instance.GetGroup(group.Name);
            }
        }

        public override IEnumerable<ComputerNode> GetChildComputers()
        {
            foreach (IComputerTarget comp in m_WsusGroup.GetComputerTargets())
            {
                // Computers are mapped by Id, which is also the Name a WsusComputer gets.
                yield return WsusTree.Instance.GetComputer(comp.Id);
            }
        }

        /// <summary>
        /// This override skips the WsusTree mapping and compares the server's own target Ids, so
        /// computerName must be an Id.
        /// </summary>
        public override bool ContainsComputer(string computerName)
        {
            foreach (IComputerTarget comp in m_WsusGroup.GetComputerTargets())
            {
                if (comp.Id == computerName)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Same direct check for groups, against the server's child group names.
        /// </summary>
        public override bool ContainsGroup(string groupName)
        {
            foreach (IComputerTargetGroup grp in m_WsusGroup.GetChildTargetGroups())
            {
                if (grp.Name == groupName)
                    return true;
            }
            return false;
        }

        public override void Remove()
        {
            m_WsusGroup.Delete();
        }
    }

    abstract class ComputerNode : TreeNode
    {
        protected ComputerNode(string Name) : base(Name) { }

        public override IEnumerable<TreeNode> GetChildren()
        {
            // Computers are leaves, so this is an empty sequence.
            yield break;
        }
        public abstract void RemoveFromParent(GroupNode parent);
    }

    class WsusComputer : ComputerNode
    {
        private IComputerTarget m_Computer;

        public WsusComputer(IComputerTarget computer) : base(computer.Id)
        {
            m_Computer = computer;
        }

        public IComputerTarget IComputerTarget
        {
            get { return m_Computer; }
        }

        public override void Remove()
        {
            // Deletes the computer target from the server, unlike RemoveFromParent, which only
            // takes it out of one group.
            m_Computer.Delete();
        }

        /// <summary>
        /// The cast needs parent to be a WsusGroup; any other GroupNode type throws
        /// InvalidCastException.
        /// </summary>
        public override void RemoveFromParent(GroupNode parent)
        {
            ((WsusGroup)parent).IComputerTargetGroup.RemoveComputerTarget(m_Computer);
        }
    }
}
