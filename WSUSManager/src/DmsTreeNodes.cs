/*
 * Builds an in-memory group tree from a nested T_Config hierarchy. Constructing a SystemNode calls
 * Populate, which makes one SO-type DMSNode per top-level entry and hands each to
 * WalkDirectoryTree. That method recurses through complexValues and picks a node type from each
 * entry's key1. Customer, folder and SO entries become DMSNodes in the parent's children list, and
 * computer entries become DeviceNodes in the parent's devices list. Folder names get the most
 * recently seen customer name as a prefix. That name is kept in one field shared by the whole
 * walk, so the order of the walk decides each folder's name.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets ;

namespace WSUSManager 
{
    /// <summary>
    /// Group node whose child lists are public fields that SystemNode.WalkDirectoryTree fills
    /// directly; GetChildGroups and GetChildComputers hand back those same live lists, so later
    /// additions show through them.
    /// </summary>
    class DMSNode : GroupNode 
    {
        private GroupNode parent;
        private SystemNode.GroupType type;

        /// <summary>
        /// Receives CUSTOMER, FOLDER and SO nodes made under this node; computers go to devices
        /// instead.
        /// </summary>
        public List<GroupNode> children = new List<GroupNode>();
        public List<ComputerNode> devices = new List<ComputerNode>();

        public DMSNode(string name,SystemNode.GroupType type, GroupNode parent) :
            base(name)
        {
            this.parent = parent;
            this.type = type;
        }
        /// <summary>
        /// Returns the type given at construction; nothing changes it afterwards.
        /// </summary>
        public SystemNode.GroupType GetGroupType() { return type; }

        public override GroupNode GetParent()
        {
            return parent;
        }

        public override IEnumerable<GroupNode> GetChildGroups()
        {
            return children;
        }

        public override IEnumerable<ComputerNode> GetChildComputers()
        {   
            return devices;
        }
        public override void Remove()
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }

    /// <summary>
    /// the leaf of our tree structure which is disctinct because it is a computer not a group
    /// </summary>
    class DeviceNode : ComputerNode
    {
        private GroupNode parent;
        private SystemNode.GroupType type;

        public DeviceNode(string name, SystemNode.GroupType type, GroupNode parent) : base(name)
        {
            this.parent = parent;
            this.type = type;
        }
        #region unsupported
        public override void Remove()
        {
            throw new Exception("The method or operation is not implemented.");
        }
        public override void RemoveFromParent(GroupNode parent)
        {
            throw new Exception("The method or operation is not implemented.");
        }
        #endregion
    }

    class SystemNode : GroupNode
    {
        /// <summary>
        /// SO, CUSTOMER and FOLDER are passed to DMSNode by the tree walk, and COMPUTER only to
        /// DeviceNode.
        /// </summary>
        public enum GroupType { SO, CUSTOMER, FOLDER, COMPUTER };
        // just to simulate
        public static          dradaria.agent.framework.serverproxy.T_Config getFakeTConfig()
           
        {
            // Builds a fixed T_Config hierarchy: a "SYSTEM" root with So1 and So2; So1 holds
            // Customer1, which holds folder1, Folder2 (itself holding subFolder1) and the computer
            // "Debug XP Zero".
            dradaria.agent.framework.serverproxy.T_Config configSystem = new dradaria.agent.framework.serverproxy.T_Config();
            configSystem.key1 = "SYSTEM";
            configSystem.values = new string[] { "System" };

            dradaria.agent.framework.serverproxy.T_Config configSO1 = new dradaria.agent.framework.serverproxy.T_Config();
            configSO1.key1      = "computergroup_SO";
            configSO1.values    = new string[] { "So1" };

            dradaria.agent.framework.serverproxy.T_Config configSO2 = new dradaria.agent.framework.serverproxy.T_Config();
            configSO2.key1      = "computergroup_SO";
            configSO2.values    = new string[] { "So2" };

            // Populate reads only the root's complexValues, not its own key1 or values.
            configSystem.complexValues = new dradaria.agent.framework.serverproxy.T_Config[] { configSO1, configSO2 };

            dradaria.agent.framework.serverproxy.T_Config configCustomer1 = new dradaria.agent.framework.serverproxy.T_Config();
            configCustomer1.key1 = "computergroup_CUSTOMER";
            configCustomer1.values = new string[] { "Customer1" };

            configSO1.complexValues = new dradaria.agent.framework.serverproxy.T_Config[] { configCustomer1 };

            dradaria.agent.framework.serverproxy.T_Config configFolder1 = new dradaria.agent.framework.serverproxy.T_Config();
            configFolder1.key1       = "computergroup_FOLDER";
            configFolder1.values     = new string[] { "folder1" };


            dradaria.agent.framework.serverproxy.T_Config configFolder2 = new dradaria.agent.framework.serverproxy.T_Config();
            configFolder2.key1      = "computergroup_FOLDER";
            configFolder2.values = new string[] { "Folder2" };

            dradaria.agent.framework.serverproxy.T_Config configSubFolder1 = new dradaria.agent.framework.serverproxy.T_Config();
            configSubFolder1.key1 = "computergroup_FOLDER";
            configSubFolder1.values = new string[] { "subFolder1" };

            configFolder2.complexValues = new dradaria.agent.framework.serverproxy.T_Config[] { configSubFolder1 };

            dradaria.agent.framework.serverproxy.T_Config configComputer1 = new dradaria.agent.framework.serverproxy.T_Config();
            configComputer1.key1 = "computer";
            configComputer1.values = new string[] { "Debug XP Zero" };

            configCustomer1.complexValues = new dradaria.agent.framework.serverproxy.T_Config[] { configFolder1, configFolder2, configComputer1 };

            dradaria.agent.framework.serverproxy.T_Config configSpecialSubFolder = new dradaria.agent.framework.serverproxy.T_Config();
            configSpecialSubFolder.key1     = "computergroup_FOLDER";
            configSpecialSubFolder.values   = new string[] { "SUBFOLDER" };

            dradaria.agent.framework.serverproxy.T_Config configComputerEspecial = new dradaria.agent.framework.serverproxy.T_Config();
            configComputerEspecial.key1     = "computer";
            configComputerEspecial.values   = new string[] { "Debug XP" };

            return configSystem;
 
        }
        /// <summary>
        /// Holds the SO nodes made by Populate, in the order of cfg.complexValues.
        /// </summary>
        public List<GroupNode> children = new List<GroupNode>();

        public SystemNode(string name, dradaria.agent.framework.serverproxy.T_Config cfg):base(name)
        {
            // Populate runs inside the constructor, so the whole tree exists once construction
            // returns; cfg and cfg.complexValues must be non-null, or reading rootSO.Length throws
            // NullReferenceException.
            Populate(cfg);
        }

        public override GroupNode GetParent()
        {
            // The SystemNode is the root of the tree, so it has no parent.
            return null;
        }

        public override IEnumerable<GroupNode> GetChildGroups()
        {
            return children;
        }

        public override IEnumerable<ComputerNode> GetChildComputers()
        {
            // The root holds only groups, so a new empty list is returned on every call.
            return new List<ComputerNode>();
        }

        public override void Remove()
        {
            throw new Exception("The method or operation is not implemented.");
        }
        
        /// <summary>
        /// Shared by the whole recursive walk: each CUSTOMER entry overwrites it, and each later
        /// FOLDER name uses it as a prefix. It starts empty, so a folder met before any customer is
        /// named "%" plus its value. It is never reset between SO branches, so a folder under So2
        /// with no customer of its own would carry the last customer seen under So1.
        /// </summary>
        string _currentCustomerName = "";

        // create tree from the smaller NLET returned object
        void Populate(dradaria.agent.framework.serverproxy.T_Config cfg)
        {
            // Every top-level entry becomes an SO node whatever its key1 says, and each entry
            // needs at least one value, since values[0] on an empty array throws
            // IndexOutOfRangeException.
            dradaria.agent.framework.serverproxy.T_Config[] rootSO = cfg.complexValues;

            if (WsusCommandsManager.Logger.IsDebugEnabled) { WsusCommandsManager.Logger.Debug("============ Start building the DMS tree =============="); }
            for (int i = 0; i < rootSO.Length; i++)
            {
                DMSNode soNode = new DMSNode(rootSO[i].values[0], SystemNode.GroupType.SO, this);
                children.Add(soNode);
                if (WsusCommandsManager.Logger.IsDebugEnabled) { WsusCommandsManager.Logger.Debug("       -> SO Added : " +soNode.Name);}
                // Builds everything below this SO, with the new SO node as the parent for its
                // first level.
                WalkDirectoryTree(rootSO[i], soNode);
            }
        }


        void WalkDirectoryTree(dradaria.agent.framework.serverproxy.T_Config root, TreeNode parent)
        {
            // Declared outside the loop. When an entry's key1 matches none of the four names, Node
            // keeps the node of the previous entry (null for the first one), and that unmatched
            // entry's children are walked under it.
            TreeNode Node = null;
            if (root != null)
            {
                dradaria.agent.framework.serverproxy.T_Config[] complexValues = root.complexValues;
                // Stops the recursion at leaves. In the sample config every computer entry and
                // folder1 end here.
                if (complexValues == null || complexValues.Length == 0) return;
                for (int i = 0; i < complexValues.Length; i++)
                {
                    // ToUpper makes the match case-insensitive: "computergroup_CUSTOMER" becomes
                    // "COMPUTERGROUP_CUSTOMER", and CompareTo then returns 0.
                    if (complexValues[i].key1.ToUpper().CompareTo("COMPUTERGROUP_CUSTOMER") == 0)
                    {
                        DMSNode customerNode = new DMSNode(complexValues[i].values[0], SystemNode.GroupType.CUSTOMER , (GroupNode) parent);
                        // With a null parent the node is still built and walked, but it is
                        // attached nowhere. A non-null parent must really be a DMSNode, or the
                        // cast below throws InvalidCastException.
                        if (parent != null)
                        {
                            DMSNode parentNode = (DMSNode)parent;
                            parentNode.children.Add(customerNode);
                            if (WsusCommandsManager.Logger.IsDebugEnabled) { WsusCommandsManager.Logger.Debug("       ->>>>> Customer Added : " + customerNode.Name + " parent=" + parent.Name); }
                        }
                        Node = customerNode;
                        // Every FOLDER entry met after this point takes this customer's name as
                        // its prefix.
                        _currentCustomerName = customerNode.Name;
                    }
                    else if (complexValues[i].key1.ToUpper().CompareTo("COMPUTERGROUP_FOLDER") == 0)
                    {
                        // Example with the sample config: "Folder2" under Customer1 becomes
                        // "Customer1%Folder2", and its child "subFolder1" becomes
                        // "Customer1%subFolder1". The prefix is the customer, not the enclosing
                        // folder.
                        string folderNodeName = this._currentCustomerName + "%" + complexValues[i].values[0];
                        DMSNode folderNode = new DMSNode(folderNodeName, SystemNode.GroupType.FOLDER, (GroupNode)parent);
                        if (parent != null)
                        {
                            DMSNode parentNode = (DMSNode)parent;
                            parentNode.children.Add(folderNode);
                            if (WsusCommandsManager.Logger.IsDebugEnabled) { WsusCommandsManager.Logger.Debug("       ->>>>>>>>>>>> Folder Added : " + folderNode.Name + " parent=" + parent.Name); }
                        }
                        Node = folderNode;
                    }
                    else if (complexValues[i].key1.ToUpper().CompareTo("COMPUTERGROUP_SO") == 0)
                    {
                        DMSNode soNode = new DMSNode(complexValues[i].values[0], SystemNode.GroupType.SO, (GroupNode)parent);
                        if (parent != null)
                        {
                            DMSNode parentNode = (DMSNode)parent;
                            parentNode.children.Add(soNode);
                            if (WsusCommandsManager.Logger.IsDebugEnabled) { WsusCommandsManager.Logger.Debug("       -> ComputerGroup_SO Added : " + soNode.Name + " parent=" + parent.Name); }
                        }
                        Node = soNode;
                    }
                    else if (complexValues[i].key1.ToUpper().CompareTo("COMPUTER") == 0)
                    {
                        // Computers go into the parent's devices list, which GetChildComputers
                        // returns, not into children.
                        DeviceNode deviceNode = new DeviceNode(complexValues[i].values[0], SystemNode.GroupType.COMPUTER, (GroupNode)parent);
                        if (parent != null)
                        {
                            DMSNode parentNode = (DMSNode)parent;
                            parentNode.devices.Add(deviceNode);
                            if (WsusCommandsManager.Logger.IsDebugEnabled) { WsusCommandsManager.Logger.Debug("       ->>>>>>>>>>>>>>>>>>>>> Computer Added : " + deviceNode.Name + " parent=" + parent.Name); }
                        }
                        Node = deviceNode;
                    }

                    // Walks the entry's own children with the node just built as their parent. For
                    // a computer entry without complexValues, such as "Debug XP Zero", the call
                    // returns at the empty check.
                    WalkDirectoryTree(complexValues[i], Node);

                }
            }
        }

        public static void MyMain(string[] args)
        {
            // Builds the tree from getFakeTConfig; with debug logging enabled, this logs each SO,
            // customer, folder and computer as it is added.
            SystemNode localTree = new SystemNode("System", getFakeTConfig());
        }

    }
}
