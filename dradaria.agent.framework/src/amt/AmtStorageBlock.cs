namespace dradaria.agent.framework.amt
{
    /// <summary>
    /// This class houses information about a storage block and allows for easy access to many methods that utilise this block.
    /// </summary>
    public class AmtStorageBlock
    {
        public NAAmtStorageWrapper Storage;
        public string Name;
        public uint Handle;
        public uint Size;
        public bool Hidden;
        /// <summary>
        /// Initialise a block
        /// Use GetBlocks or AddBlock on NAAmtStorageWrapper to get instances of this
        /// </summary>
        /// <param name="storageWrapper">The instance of NAAmtStorageWrapper that handles this block</param>
        /// <param name="name">The block name</param>
        /// <param name="handle">The block handle</param>
        /// <param name="size">The block size</param>
        /// <param name="hidden">Whether or not the block is hidden</param>
        public AmtStorageBlock(NAAmtStorageWrapper storageWrapper, string name, uint handle, uint size, bool hidden)
        {
            this.Storage = storageWrapper;
            this.Name = name;
            this.Handle = handle;
            this.Size = size;
            this.Hidden = hidden;
        }

        /// <summary>
        /// Remove this block
        /// </summary>
        public NAAmtStorageWrapper.AmtStorageStatus Remove()
        {
            return this.Storage.RemoveBlock(this);
        }

        /// <summary>
        /// Read data from the block
        /// </summary>
        /// <returns>An array of bytes</returns>
        public byte[] ReadBlock()
        {
            // The read length is the Size held on this object, so a stale Size gives a read of
            // that length and not of the block's current size.
            return this.Storage.ReadBlock(this.Handle, this.Size);
        }

        /// <summary>
        /// Write data to the block
        /// </summary>
        /// <param name="data">An array of bytes (left padded with 0s to fill the block)</param>
        /// <returns>A status code</returns>
        public NAAmtStorageWrapper.AmtStorageStatus WriteBlock(byte[] data)
        {
            // Data goes to the wrapper unchanged; any padding to the block size is left to the
            // wrapper.
            return this.Storage.WriteBlock(this.Handle, data);
        }


        /// <summary>
        /// Permanently locks the block
        /// No object, application, vendor or enterprise may change its permissions
        /// </summary>
        /// <returns>A status code</returns>
        public NAAmtStorageWrapper.AmtStorageStatus LockBlock()
        {
            return this.Storage.LockBlock(this.Handle);
        }

        /// <summary>
        /// Marks the block as read/writable again
        /// </summary>
        /// <param name="blockHandle">The handle of the block</param>
        /// <returns>A status code</returns>
        public NAAmtStorageWrapper.AmtStorageStatus UnlockBlock(uint blockHandle)
        {
            return this.Storage.UnlockBlock(this.Handle);
        }

        /// <summary>
        /// Set the name of a block
        /// </summary>
        /// <param name="blockName">The name to set for this block</param>
        /// <returns>A status code</returns>
        public NAAmtStorageWrapper.AmtStorageStatus SetName(string blockName)
        {
            // The new name is sent to storage first, so the cached Name never runs ahead of what
            // storage accepted.
            NAAmtStorageWrapper.AmtStorageStatus Status = this.Storage.SetBlockName(this.Handle, blockName);
            if (Status == NAAmtStorageWrapper.AmtStorageStatus.SUCCESS) this.Name = blockName;
            return Status;
        }

        /// <summary>
        /// Set the block's visibility
        /// </summary>
        /// <param name="hidden">Whether it should be hidden (true) or visible (false)</param>
        /// <returns>A status code</returns>
        public NAAmtStorageWrapper.AmtStorageStatus SetVisibility(bool hidden)
        {
            NAAmtStorageWrapper.AmtStorageStatus Status = this.Storage.SetBlockVisibility(this.Handle, hidden);
            if (Status == NAAmtStorageWrapper.AmtStorageStatus.SUCCESS) this.Hidden = hidden;
            return Status;
        }

        /// <summary>
        /// Add a new permission group to this block
        /// </summary>
        /// <param name="groupPermissions">The permissions for this group</param>
        /// <param name="groupName">The name for this group. Must begin with a vendor or application string for this block.</param>
        /// <param name="group">(out) The resultant permissions group struct (probably not useful)</param>
        public NAAmtStorageWrapper.AmtStorageStatus AddPermissionGroup(NAAmtStorageWrapper.AmtStorageGroupPermission groupPermissions, string groupName, out NAAmtStorageWrapper.AmtStoragePermissionsGroup group)
        {
            return this.Storage.AddPermissionGroup(this.Handle, groupPermissions, groupName, out group);
        }

        /// <summary>
        /// Gets an array of permissions groups which exist for this block
        /// </summary>
        /// <param name="groups">(out)The resulting array of permission groups</param>
        /// <returns>A status code</returns>
        public NAAmtStorageWrapper.AmtStorageStatus GetPermissionsGroups(out NAAmtStorageWrapper.AmtStoragePermissionsGroup[] groups)
        {
            return this.Storage.GetPermissionsGroups(this.Handle, out groups);
        }

        /// <summary>
        /// Remove all permission groups for this block
        /// </summary>
        /// <returns>A status code</returns>
        public NAAmtStorageWrapper.AmtStorageStatus RemoveAllPermissionGroups()
        {
            return this.Storage.RemoveAllPermissionGroups(this.Handle);
        }

        /// <summary>
        /// Remove a permissions group
        /// </summary>
        /// <param name="group">The permissions group to remove</param>
        /// <returns>A status code</returns>
        public NAAmtStorageWrapper.AmtStorageStatus RemovePermissionGroup(NAAmtStorageWrapper.AmtStoragePermissionsGroup group)
        {
            return this.Storage.RemovePermissionGroup(this.Handle, group);
        }

        /// <summary>
        /// Gets the maximum number of times this block may be written to (zero means unlimited)
        /// </summary>
        /// <param name="writeEraceLimit">(out) The maximum number of times this block may be writen to (zero means unlimited)</param>
        /// <returns>A status code</returns>
        public NAAmtStorageWrapper.AmtStorageStatus GetBlockWriteEraseLimit(out uint writeEraceLimit)
        {
            return this.Storage.GetBlockWriteEraseLimit(this.Handle, out writeEraceLimit);
        }

        /// <summary>
        /// Adds a member to the group
        /// </summary>
        /// <param name="group">The group to add the permission to</param>
        /// <param name="members">A list of members to add</param>
        /// <returns>A status code</returns>
        public NAAmtStorageWrapper.AmtStorageStatus AddPermissionsGroupMembers(NAAmtStorageWrapper.AmtStoragePermissionsGroup group, uint[] members)
        {
            return this.Storage.AddPermissionsGroupMembers(this.Handle, group, members);
        }

        /// <summary>
        /// Gets the list of members for a permissions group
        /// </summary>
        /// <param name="group">The permissions group to search</param>
        /// <param name="members">(out) The list of members of this permissions group</param>
        /// <returns>A status code</returns>
        public NAAmtStorageWrapper.AmtStorageStatus GetPermissionsGroupMembers(NAAmtStorageWrapper.AmtStoragePermissionsGroup group, out uint[] members)
        {
            return this.Storage.GetPermissionsGroupMembers(this.Handle, group, out members);
        }

        /// <summary>
        /// Remove a member from the group
        /// </summary>
        /// <param name="group">The permissions group</param>
        /// <param name="members">A list of handles of members to remove</param>
        /// <returns>A status code</returns>
        public NAAmtStorageWrapper.AmtStorageStatus RemovePermissionsGroupMembers(NAAmtStorageWrapper.AmtStoragePermissionsGroup group, uint[] members)
        {
            return this.Storage.RemovePermissionsGroupMembers(this.Handle, group, members);
        }
    };
}
