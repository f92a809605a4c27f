/*
 * Keeps one shared PatchTree that mirrors the WSUS computer target groups below "All Computers" >
 * "System". LoadFromServer finds that "System" group or creates it, and wraps it as the root; the
 * base's m_Groups and m_Computers are filled by PopulateGroups, keyed by group name, and
 * PopulateComputers, keyed by computer Id. Synchronize reconciles this tree with an image tree in
 * a fixed order: it refreshes the server's computer list, runs DeletionSweep to strip computers
 * missing from the image, and then runs AdditionSweep to create missing groups and add missing
 * computers. Failures are reported through the errorMsg reference and the _currentSynchResult
 * flag.
 */
using System;
using System.Collections.Generic;
using Microsoft.UpdateServices.Administration;
using System.ServiceProcess;
using System.Net.Sockets;

namespace WSUSManager
{
    class WsusTree : PatchTree
    {
        /// <summary>
        /// AdditionSweep searches exception messages for this text to decide whether to record the
        /// failure in WSUSServerErrors.GroupConfigError.
        /// </summary>
        private const string GroupNameAlreadyExistsError = "A group with that name already exists";
        // singleton code -> all client will use the same tree
        private static WsusTree _Instance;
        private static readonly object _syncRoot = new Object();
        public static void LoadFromServer()
        {
            IComputerTargetGroup computerGroup = null ;
            // The group is found by exact, case-sensitive name; if it is missing, LoadFromServer
            // throws, and the exception passes out of Instance to its caller.
            foreach (IComputerTargetGroup group in Wsus.Server.GetComputerTargetGroups())
            {
                if (group.Name == "All Computers")
                {
                    computerGroup = group;
                    break;
                }
            }
            if (computerGroup == null)
            {
                throw new Exception( "All Computers group not found : " );
            }
            IComputerTargetGroup updatesGroup = null ;
            foreach (IComputerTargetGroup group in computerGroup.GetChildTargetGroups())
            {
                if (group.Name == "System")
                {
                    updatesGroup = group;
                    break;
                }
            }
            if (updatesGroup == null)
            {
                // Only a newly created "System" group gets every update set to NotApproved. Each
                // update is tried on its own, so one failure neither stops the loop nor fails the
                // load.
                updatesGroup = Wsus.Server.CreateComputerTargetGroup("System", computerGroup);                
                UpdateCollection updates = Wsus.Server.GetUpdates();
                foreach(IUpdate update in updates)
                {
                    try
                    {
                        update.Approve(UpdateApprovalAction.NotApproved, updatesGroup);
                    }
                    catch
                    {
                        // not a big problem
                    }
                }
            }
            _Instance = new WsusTree(new WsusGroup(updatesGroup));
        }

        private bool _currentSynchResult = true;
        private WsusTree(WsusGroup root)
            : base(root)
        {
        }

        public static WsusTree Instance
        {
            get
            {
                // Checks once without the lock and again inside it, so concurrent first callers
                // cause only one LoadFromServer.
                if (_Instance == null)
                {
                    lock (_syncRoot)
                    {
                        if (_Instance == null)
                            LoadFromServer();
                    }
                }
                return _Instance;
            }
        }
        /// <summary>
        /// Asks the WSUS server, not this tree, for a target with this Id. A null answer or any
        /// exception counts as absent.
        /// </summary>
        public bool TreeContainsComputer(string Id)
        {
            bool result = true;
            try
            {
                IComputerTarget cmptgt = Wsus.Server.GetComputerTarget(Id);
                if (cmptgt == null) 
                    result = false;
            }
            catch (Exception) 
            {
                result = false;
            }

            return result;
        }
        private static ComputerTargetCollection AvailableComputers = null ;
        
        public bool Synchronize(PatchTree imageTree, ref string errorMsg)
        {
            // Resets the flag for each run. Only a failed AddGroup sets it false, so failures to
            // add computers show up only in errorMsg.
            _currentSynchResult = true;
            // Refreshes the list GetFullComputerName searches, so AddComputer sees computers
            // registered since the last run.
            GetAllComputers();
            DeletionSweep(m_Root, imageTree);
            AdditionSweep(imageTree.Root, ref errorMsg);
            // GroupConfigError is cleared only when the sweeps left errorMsg empty or "Success",
            // compared case-insensitively. Each failure overwrites errorMsg, so it holds the last
            // failure of the run.
            if (string.IsNullOrEmpty(errorMsg) || string.Equals(errorMsg, "Success", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrEmpty(WSUSServerErrors.Instance.GroupConfigError))
                {
                    WSUSServerErrors.Instance.GroupConfigError = null;
                }
            }
            return _currentSynchResult;
        }
        
        private void DeletionSweep(GroupNode currentLocalNode, PatchTree imageTree)
        {
            // Groups are matched by name alone; a local group whose name the image lacks has all
            // its computers stripped.
            GroupNode imageNode = imageTree.GetGroup(currentLocalNode.Name);
            if (imageNode == null)
            {
                DeleteGroupOverride(currentLocalNode);
                return;
            }
            foreach (ComputerNode computer in currentLocalNode.GetChildComputers())
            {
                if (!imageNode.ContainsComputer(computer.Name))
                {
                    computer.RemoveFromParent(currentLocalNode);
                    if (WsusCommandsManager.Logger.IsDebugEnabled) { WsusCommandsManager.Logger.DebugFormat("Computer {0} was deleted", computer.Name); }
                }
            }
            foreach (GroupNode childGroup in currentLocalNode.GetChildGroups())
            {
                // Child groups missing from the image are emptied without recursing further here,
                // while matching ones are compared level by level.
                if (!imageNode.ContainsGroup(childGroup.Name))
                {
                    DeleteGroupOverride(childGroup);
                }
                else
                {
                    DeletionSweep(childGroup, imageTree);
                }
            }
        }

        /// <summary>
        /// Removes every computer from this group and then from each descendant group, depth first.
        /// No group is removed here, so the groups remain, empty.
        /// </summary>
        private void DeleteGroupOverride(GroupNode currentLocalNode)
        {
            foreach (ComputerNode computer in currentLocalNode.GetChildComputers())
            {
                computer.RemoveFromParent(currentLocalNode);
                if (WsusCommandsManager.Logger.IsDebugEnabled) { WsusCommandsManager.Logger.DebugFormat("DeleteGroupOverride: Computer {0} was deleted", computer.Name); }
            }

            foreach (GroupNode childGroup in currentLocalNode.GetChildGroups())
            {
                DeleteGroupOverride(childGroup);
            }

            //Microsoft bugs #109109 If every computer is deleted from a parent's sub folders, 
            //       then the parent gets deleted first. Then subfolders will be deleted. Error.
            int deviceCounter = 0;
            foreach (GroupNode childGroup in currentLocalNode.GetChildGroups())
            {
                deviceCounter++;
            }
            // A group with no child groups only gets a warning that its deletion is skipped.
            if (deviceCounter == 0)
            {
                if (WsusCommandsManager.Logger.IsWarnEnabled) { WsusCommandsManager.Logger.WarnFormat("DeleteGroupOverride: Group {0} delete skip due to microsoft issue", currentLocalNode.Name); }
            }
        }

        private void AdditionSweep(GroupNode currentImageGroup, ref string errorMsg)
        {
            // GetGroup must find a local group with the image group's name; otherwise localGroup
            // is null and the first ContainsComputer call throws NullReferenceException.
            WsusGroup localGroup = (WsusGroup)(GetGroup(currentImageGroup.Name));
            foreach (ComputerNode child in currentImageGroup.GetChildComputers())
            {
                if (!localGroup.ContainsComputer(child.Name))
                {
                    // Only computers the WSUS server already knows by Id are added; unknown ones
                    // are skipped with no error message.
                    if (TreeContainsComputer(child.Name))
                    {
                        try
                        {
                            AddComputer(child.Name, localGroup);
                            if (WsusCommandsManager.Logger.IsDebugEnabled) { WsusCommandsManager.Logger.DebugFormat("Computer {0} added to group {1}", child.Name, localGroup.Name); }
                        }
                        catch (Exception ex)
                        {
                            // A failed computer add records the message and moves on; it does not
                            // clear _currentSynchResult.
                            errorMsg = string.Format("Computer {0} cannot be added to group {1} - exception : {2}", child.Name, localGroup.Name, ex.Message);
                        }
                    }
                }
            }
            foreach (GroupNode child in currentImageGroup.GetChildGroups())
            {
                if (!localGroup.ContainsGroup(child.Name))
                {
                    try
                    {
                        AddGroup(child.Name, localGroup);
                        if (WsusCommandsManager.Logger.IsDebugEnabled) { WsusCommandsManager.Logger.DebugFormat("Group {0} added to group {1}", child.Name, localGroup.Name); }
                    }
                    catch (Exception exceptGrp)
                    {
                        _currentSynchResult = false;
                        errorMsg = string.Format("Group {0} cannot be added to group {1} - exception : {2}", child.Name, localGroup.Name, exceptGrp.Message);
                        if (!string.IsNullOrEmpty(errorMsg) && errorMsg.IndexOf(GroupNameAlreadyExistsError) > -1)
                        {
                            // Only the "already exists" case is kept in GroupConfigError, which
                            // Synchronize clears again after a later clean run.
                            WSUSServerErrors.Instance.GroupConfigError = errorMsg;
                        }
                    }
                } // end of if group exist
                // After any group failure the flag stays false for the rest of the run, so no
                // further child groups are descended into, including ones that already exist
                // locally.
                if (_currentSynchResult)
                {
                      AdditionSweep(child, ref errorMsg);
                } 
            }
        }
        protected override Dictionary<string, GroupNode> PopulateGroups()
        {
            Dictionary<string, IComputerTargetGroup> childGroups = new Dictionary<string, IComputerTargetGroup>();
            // Gathers every descendant of the root into one flat map keyed by group name.
            // Dictionary.Add throws ArgumentException on a repeated name, so group names must be
            // unique across the whole hierarchy, and none may be "System", which the root takes
            // below.
            PopulateChildGroups(((WsusGroup)(m_Root)).IComputerTargetGroup, childGroups);

            Dictionary<string, GroupNode> groups = new Dictionary<string, GroupNode>();
            foreach (string name in childGroups.Keys)
            {
                groups.Add(name, new WsusGroup(childGroups[name]));
            }
            groups.Add("System", m_Root);

            return groups;
        }
        private void PopulateChildGroups(IComputerTargetGroup parent, Dictionary<string, IComputerTargetGroup> children)
        {
            ComputerTargetGroupCollection childGroups = parent.GetChildTargetGroups();
            foreach (IComputerTargetGroup group in childGroups)
            {
                children.Add(group.Name, group);
                PopulateChildGroups(group, children);
            }

        }
        protected override Dictionary<string, ComputerNode> PopulateComputers()
        {
            Dictionary<string, ComputerNode> computers = new Dictionary<string, ComputerNode>();
            foreach (WsusGroup group in m_Groups.Values)
            {
                ComputerTargetCollection groupComputers = group.IComputerTargetGroup.GetComputerTargets();
                foreach (IComputerTarget computer in groupComputers)
                {
                    // Keyed by computer Id and keeping the first one seen, so a computer that
                    // belongs to several groups appears once.
                    if (!computers.ContainsKey(computer.Id))
                    {
                        computers.Add(computer.Id, new WsusComputer(computer));
                    }
                }
            }
            return computers;
        }
        protected void GetAllComputers()
        {
            AvailableComputers = Wsus.Server.GetComputerTargets();
        }
        private string GetFullComputerName(string computerID)
        {
            if (AvailableComputers != null)
            {
                // Linear, case-insensitive search of the list cached by GetAllComputers. A
                // matching Id yields its FullDomainName, and no match, or no list yet, returns the
                // Id unchanged.
                foreach (IComputerTarget computer in AvailableComputers)
                {
                    if (computer.Id.Equals(computerID, StringComparison.OrdinalIgnoreCase))
                       return computer.FullDomainName;
                }
            }
            return computerID;
            
        }

        protected void AddComputer(string computerName, WsusGroup parent)
        {
            IComputerTarget computer = null;
            // m_Computers is keyed by Id, so the incoming name is treated as an Id here and only
            // swapped for the full domain name when registering.
            if (!m_Computers.ContainsKey(computerName))
            {
                string computerId = computerName;
                computerName = GetFullComputerName(computerName);
                try
                {
                    // If the server already has the computer, the existing target is fetched by Id
                    // instead; any other exception is rethrown to AdditionSweep, which records it.
                    computer = Wsus.Server.RegisterComputer(computerName);
                }
                catch (WsusObjectAlreadyExistsException)
                {
                    // fix bug 40711
                    computer = Wsus.Server.GetComputerTarget(computerId);
                }
                catch (Exception)
                {
                    throw;
                }
                m_Computers.Add(computerId, new WsusComputer(computer));
            }
            else
            {
                // it seems to simply use the computerName without the qualification will simply fail later on
                // so checked if previously stored here
                //give out the IComputerTarget corresponing to the computer with the ID = computerName
                //and put it a the end of the group so so-called computerName compoenent
                computer = ((WsusComputer)(m_Computers[computerName])).IComputerTarget;
            }
            parent.IComputerTargetGroup.AddComputerTarget(computer);
        }
        protected void AddGroup(string groupName, WsusGroup parent)
        {
            // A group of the same name anywhere in the tree is removed from the server and the map
            // first, so a group that appears under a new parent is recreated there.
            WsusGroup group = (WsusGroup)GetGroup(groupName);
            if (group != null)
            {
                group.Remove();
                m_Groups.Remove(groupName);
            }
            IComputerTargetGroup newGroup = Wsus.Server.CreateComputerTargetGroup(groupName, parent.IComputerTargetGroup);
            m_Groups.Add(groupName, new WsusGroup(newGroup));
        }
    }
}
