/*
 * Wraps a single ThirdPartyDataStorage session per instance. The constructor only stores the
 * connection values. Connect closes any earlier session before it opens a new one. Every block and
 * group operation goes through Call, which returns NOT_CONNECTED while there is no session and
 * otherwise casts the library's uint result to AmtStorageStatus. The blocks this class returns
 * hold a reference back to the wrapper, and Connect may be called again after Dispose.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using AmtStandIn;

namespace dradaria.agent.framework.amt
{
    /// <summary>
    /// Access to the management engine's third-party data storage for one application (enterprise,
    /// vendor and application strings). Connect opens the session; every other call answers with a
    /// status code and never throws for storage errors.
    /// </summary>
    public class NAAmtStorageWrapper : IDisposable
    {
        /// <summary>
        /// Status codes of storage calls. SUCCESS and AMT_STG_ST__OK are the same value.
        /// </summary>
        public enum AmtStorageStatus : uint
        {
            /// <summary>
            /// Each member takes its value from the library's StorageStatus, so the casts in Call
            /// and Connect need no lookup table; a code not listed here still casts, to an unnamed
            /// value.
            /// </summary>
            AMT_STG_ST__OK = StorageStatus.Ok,
            SUCCESS = StorageStatus.Ok,
            AMT_STG_ST__NOT_CONNECTED = StorageStatus.NotConnected,
            AMT_STG_ST__AUTHENTICATION_FAILED = StorageStatus.AuthenticationFailed,
            AMT_STG_ST__INVALID_HANDLE = StorageStatus.InvalidHandle,
            AMT_STG_ST__NOT_PERMITTED = StorageStatus.NotPermitted,
            AMT_STG_ST__BLOCK_LOCKED = StorageStatus.BlockLocked,
            AMT_STG_ST__NO_SPACE = StorageStatus.NoSpace,
            AMT_STG_ST__DUPLICATE_NAME = StorageStatus.DuplicateName,
            AMT_STG_ST__DATA_TOO_LARGE = StorageStatus.DataTooLarge,
            AMT_STG_ST__INVALID_PARAMETER = StorageStatus.InvalidParameter
        }

        /// <summary>
        /// What the members of a permission group may do with the block.
        /// </summary>
        public enum AmtStorageGroupPermission
        {
            /// <summary>
            /// These numbers are passed to AddGroup as an int and read back by cast in
            /// GetPermissionsGroups, so they are exactly what the storage receives.
            /// </summary>
            AMT_STG_GP_READ = 1,
            AMT_STG_GP_READ_WRITE = 2
        }

        /// <summary>
        /// A permission group of a block.
        /// </summary>
        public struct AmtStoragePermissionsGroup
        {
            /// <summary>
            /// Filled in by AddGroup or GetGroups; removal and member calls use only this handle,
            /// not Name or Permission.
            /// </summary>
            public uint Handle;
            public string Name;
            public AmtStorageGroupPermission Permission;
        }

        private readonly string enterprise;
        private readonly string vendor;
        private readonly string application;
        private readonly Guid systemId;
        private readonly string host;
        private readonly string user;
        private readonly string password;
        private readonly X509Certificate clientCertificate;
        /// <summary>
        /// Null before Connect and after Dispose; Call checks for this.
        /// </summary>
        private ThirdPartyDataStorage storage;

        /// <param name="systemId">Engine to talk to; Guid.Empty for the local one.</param>
        /// <param name="clientCertificate">Certificate for a TLS session, or null.</param>
        public NAAmtStorageWrapper(string enterprise, string vendor, string application, Guid systemId, string host, string user, string password, X509Certificate clientCertificate)
        {
            this.enterprise = enterprise;
            this.vendor = vendor;
            this.application = application;
            this.systemId = systemId;
            this.host = host;
            this.user = user;
            this.password = password;
            this.clientCertificate = clientCertificate;
        }

        public Guid SystemId
        {
            get { return systemId; }
        }

        public X509Certificate ClientCertificate
        {
            get { return clientCertificate; }
        }

        public AmtStorageStatus Connect()
        {
            // Dispose first, so that a second Connect releases the earlier session instead of
            // leaving it open.
            Dispose();
            storage = new ThirdPartyDataStorage();
            // The new storage object is kept even when Connect reports a failure, so later calls
            // reach the library and get its status rather than NOT_CONNECTED; GetOwnBlockList
            // checks Connected as well.
            return (AmtStorageStatus)storage.Connect(host, user, password, enterprise, vendor, application);
        }

        /// <summary>
        /// The blocks this application owns; empty when not connected.
        /// </summary>
        public AmtStorageBlock[] GetOwnBlockList()
        {
            // Each block is built with this wrapper as its owner.
            List<AmtStorageBlock> blocks = new List<AmtStorageBlock>();
            if (storage != null && storage.Connected)
            {
                foreach (StoredBlock block in storage.GetOwnBlocks())
                {
                    blocks.Add(new AmtStorageBlock(this, block.Name, block.Handle, block.Size, block.Hidden));
                }
            }
            return blocks.ToArray();
        }

        public AmtStorageStatus AllocateBlock(string blockName, uint size, out AmtStorageBlock block)
        {
            block = null;
            // Lambdas cannot capture out parameters, so a local receives the value and is copied
            // out afterwards; the same pattern is used for data, limit, the group handle, stored
            // groups and found members below.
            uint handle = 0;
            AmtStorageStatus status = Call(s => s.AllocateBlock(blockName, size, out handle));
            if (status == AmtStorageStatus.AMT_STG_ST__OK)
            {
                // A block object is made only on OK, and a new block starts out not hidden.
                block = new AmtStorageBlock(this, blockName, handle, size, false);
            }
            return status;
        }

        public AmtStorageStatus RemoveBlock(AmtStorageBlock block)
        {
            // block.Handle is read only when the lambda runs, so a null block gives NOT_CONNECTED
            // while there is no session.
            return Call(s => s.RemoveBlock(block.Handle));
        }

        /// <summary>
        /// The first size bytes of the block, or null when the read fails.
        /// </summary>
        public byte[] ReadBlock(uint blockHandle, uint size)
        {
            byte[] data = null;
            AmtStorageStatus status = Call(s => s.Read(blockHandle, size, out data));
            // The status is dropped: any failure, including NOT_CONNECTED, comes back as null.
            return status == AmtStorageStatus.AMT_STG_ST__OK ? data : null;
        }

        public AmtStorageStatus WriteBlock(uint blockHandle, byte[] data)
        {
            return Call(s => s.Write(blockHandle, data));
        }

        public AmtStorageStatus LockBlock(uint blockHandle)
        {
            return Call(s => s.SetLocked(blockHandle, true));
        }

        public AmtStorageStatus UnlockBlock(uint blockHandle)
        {
            return Call(s => s.SetLocked(blockHandle, false));
        }

        public AmtStorageStatus SetBlockName(uint blockHandle, string blockName)
        {
            return Call(s => s.SetName(blockHandle, blockName));
        }

        public AmtStorageStatus SetBlockVisibility(uint blockHandle, bool hidden)
        {
            return Call(s => s.SetHidden(blockHandle, hidden));
        }

        public AmtStorageStatus GetBlockWriteEraseLimit(uint blockHandle, out uint writeEraseLimit)
        {
            uint limit = 0;
            AmtStorageStatus status = Call(s => s.GetWriteEraseLimit(blockHandle, out limit));
            // The limit stays 0 when there is no session.
            writeEraseLimit = limit;
            return status;
        }

        public AmtStorageStatus AddPermissionGroup(uint blockHandle, AmtStorageGroupPermission groupPermissions, string groupName, out AmtStoragePermissionsGroup group)
        {
            uint groupHandle = 0;
            AmtStorageStatus status = Call(s => s.AddGroup(blockHandle, (int)groupPermissions, groupName, out groupHandle));
            // The group is built even on failure, and without a session its handle is 0; check the
            // status before using it.
            group = new AmtStoragePermissionsGroup { Handle = groupHandle, Name = groupName, Permission = groupPermissions };
            return status;
        }

        public AmtStorageStatus GetPermissionsGroups(uint blockHandle, out AmtStoragePermissionsGroup[] groups)
        {
            StoredGroup[] stored = null;
            AmtStorageStatus status = Call(s => s.GetGroups(blockHandle, out stored));
            // groups stays null when there is no session or the library returns none.
            groups = null;
            if (stored != null)
            {
                // The permission is cast directly, so a value other than 1 or 2 survives as an
                // unnamed enum value.
                groups = Array.ConvertAll(stored, g => new AmtStoragePermissionsGroup { Handle = g.Handle, Name = g.Name, Permission = (AmtStorageGroupPermission)g.Permission });
            }
            return status;
        }

        public AmtStorageStatus RemoveAllPermissionGroups(uint blockHandle)
        {
            // Sends group handle 0 where RemovePermissionGroup sends group.Handle.
            return Call(s => s.RemoveGroup(blockHandle, 0));
        }

        public AmtStorageStatus RemovePermissionGroup(uint blockHandle, AmtStoragePermissionsGroup group)
        {
            return Call(s => s.RemoveGroup(blockHandle, group.Handle));
        }

        public AmtStorageStatus AddPermissionsGroupMembers(uint blockHandle, AmtStoragePermissionsGroup group, uint[] members)
        {
            // The same ChangeMembers call is used for adding and removing; the last argument picks
            // the direction, true here and false in RemovePermissionsGroupMembers.
            return Call(s => s.ChangeMembers(blockHandle, group.Handle, members, true));
        }

        public AmtStorageStatus GetPermissionsGroupMembers(uint blockHandle, AmtStoragePermissionsGroup group, out uint[] members)
        {
            uint[] found = null;
            AmtStorageStatus status = Call(s => s.GetMembers(blockHandle, group.Handle, out found));
            // members is null when there is no session.
            members = found;
            return status;
        }

        public AmtStorageStatus RemovePermissionsGroupMembers(uint blockHandle, AmtStoragePermissionsGroup group, uint[] members)
        {
            return Call(s => s.ChangeMembers(blockHandle, group.Handle, members, false));
        }

        /// <summary>
        /// Ends the session.
        /// </summary>
        public void Dispose()
        {
            // A second call finds null and does nothing, which lets Connect call this before every
            // new session.
            if (storage != null)
            {
                storage.Dispose();
                storage = null;
            }
        }

        /// <summary>
        /// The only gate for storage calls; when storage is null the lambda is never run, so its
        /// arguments are not touched.
        /// </summary>
        private AmtStorageStatus Call(Func<ThirdPartyDataStorage, uint> call)
        {
            if (storage == null)
            {
                return AmtStorageStatus.AMT_STG_ST__NOT_CONNECTED;
            }
            return (AmtStorageStatus)call(storage);
        }
    }
}
