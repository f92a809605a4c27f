// Stands in for the management engine's third-party data storage (the nonvolatile block store
// that the agent reaches on 127.0.0.1 with the engine's admin account). Blocks, their owners and
// permission groups are kept in an XML file instead of engine memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace AmtStandIn
{
    /// <summary>
    /// A session with the storage. The first session ever opened sets the account; later
    /// sessions must present the same one. Every change is saved to the file at once.
    /// </summary>
    public class ThirdPartyDataStorage : IDisposable
    {
        /// <summary>
        /// Blocks may be written this often (zero would mean without limit).
        /// </summary>
        public const uint WriteEraseLimit = 100000;

        private static readonly object fileLock = new object();
        private readonly string path;
        private uint application;

        /// <summary>
        /// The store file: AMT_STANDIN_STORE if set, else amt-storage.xml in the common
        /// application data folder.
        /// </summary>
        public ThirdPartyDataStorage()
        {
            path = Environment.GetEnvironmentVariable("AMT_STANDIN_STORE");
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AmtStandIn", "amt-storage.xml");
            }
        }

        public bool Connected
        {
            get { return application != 0; }
        }

        /// <summary>
        /// Opens the session for one application, registering the application on first use.
        /// </summary>
        public uint Connect(string host, string user, string password, string enterprise, string vendor, string applicationName)
        {
            if (host != "127.0.0.1" && host != "localhost")
            {
                return StorageStatus.NotConnected;
            }
            return Change(false, state =>
            {
                if (state.User == null)
                {
                    state.User = user;
                    state.Password = password;
                }
                else if (state.User != user || state.Password != password)
                {
                    return StorageStatus.AuthenticationFailed;
                }
                StoredApplication app = state.Applications.FirstOrDefault(a => a.Enterprise == enterprise && a.Vendor == vendor && a.Application == applicationName);
                if (app == null)
                {
                    app = new StoredApplication { Handle = state.NextHandle++, Enterprise = enterprise, Vendor = vendor, Application = applicationName };
                    state.Applications.Add(app);
                }
                application = app.Handle;
                return StorageStatus.Ok;
            });
        }

        /// <summary>
        /// The blocks this session's application owns.
        /// </summary>
        public StoredBlock[] GetOwnBlocks()
        {
            StorageState state = Load();
            return state.Blocks.Where(b => b.Owner == application).ToArray();
        }

        public uint AllocateBlock(string name, uint size, out uint handle)
        {
            uint newHandle = 0;
            uint status = Change(true, state =>
            {
                if (state.Blocks.Any(b => b.Owner == application && b.Name == name)) return StorageStatus.DuplicateName;
                long used = state.Blocks.Sum(b => (long)b.Size);
                if (used + size > state.Capacity) return StorageStatus.NoSpace;
                newHandle = state.NextHandle++;
                state.Blocks.Add(new StoredBlock { Handle = newHandle, Owner = application, Name = name, Size = size, Data = new byte[size] });
                return StorageStatus.Ok;
            });
            handle = newHandle;
            return status;
        }

        public uint RemoveBlock(uint handle)
        {
            return ChangeBlock(handle, true, (state, block) =>
            {
                state.Blocks.Remove(block);
                return StorageStatus.Ok;
            });
        }

        public uint Read(uint handle, uint size, out byte[] data)
        {
            data = null;
            if (!Connected) return StorageStatus.NotConnected;
            StoredBlock block = Load().Blocks.FirstOrDefault(b => b.Handle == handle);
            if (block == null) return StorageStatus.InvalidHandle;
            if (block.Owner != application && !IsMember(block, application)) return StorageStatus.NotPermitted;
            data = new byte[Math.Min(size, block.Size)];
            Array.Copy(block.Data, data, data.Length);
            return StorageStatus.Ok;
        }

        /// <summary>
        /// Writes data at the start of the block, padding the rest of the block with zeros.
        /// </summary>
        public uint Write(uint handle, byte[] data)
        {
            return ChangeBlock(handle, true, (state, block) =>
            {
                if (data.Length > block.Size) return StorageStatus.DataTooLarge;
                if (block.Writes >= WriteEraseLimit) return StorageStatus.NoSpace;
                block.Data = new byte[block.Size];
                Array.Copy(data, block.Data, data.Length);
                block.Writes++;
                return StorageStatus.Ok;
            });
        }

        public uint SetLocked(uint handle, bool locked)
        {
            return ChangeBlock(handle, false, (state, block) =>
            {
                if (block.Locked && !locked) return StorageStatus.BlockLocked;
                block.Locked = locked;
                return StorageStatus.Ok;
            });
        }

        public uint SetName(uint handle, string name)
        {
            return ChangeBlock(handle, true, (state, block) =>
            {
                if (state.Blocks.Any(b => b.Owner == application && b.Name == name && b.Handle != handle)) return StorageStatus.DuplicateName;
                block.Name = name;
                return StorageStatus.Ok;
            });
        }

        public uint SetHidden(uint handle, bool hidden)
        {
            return ChangeBlock(handle, true, (state, block) =>
            {
                block.Hidden = hidden;
                return StorageStatus.Ok;
            });
        }

        public uint GetWriteEraseLimit(uint handle, out uint limit)
        {
            limit = 0;
            if (!Connected) return StorageStatus.NotConnected;
            if (!Load().Blocks.Any(b => b.Handle == handle)) return StorageStatus.InvalidHandle;
            limit = WriteEraseLimit;
            return StorageStatus.Ok;
        }

        public uint AddGroup(uint handle, int permission, string name, out uint groupHandle)
        {
            uint newHandle = 0;
            uint status = ChangeBlock(handle, true, (state, block) =>
            {
                if (block.Groups.Any(g => g.Name == name)) return StorageStatus.DuplicateName;
                newHandle = state.NextHandle++;
                block.Groups.Add(new StoredGroup { Handle = newHandle, Name = name, Permission = permission });
                return StorageStatus.Ok;
            });
            groupHandle = newHandle;
            return status;
        }

        public uint GetGroups(uint handle, out StoredGroup[] groups)
        {
            groups = null;
            if (!Connected) return StorageStatus.NotConnected;
            StoredBlock block = Load().Blocks.FirstOrDefault(b => b.Handle == handle);
            if (block == null) return StorageStatus.InvalidHandle;
            groups = block.Groups.ToArray();
            return StorageStatus.Ok;
        }

        /// <summary>
        /// Removes one group, or every group when groupHandle is zero.
        /// </summary>
        public uint RemoveGroup(uint handle, uint groupHandle)
        {
            return ChangeBlock(handle, true, (state, block) =>
            {
                int removed = block.Groups.RemoveAll(g => groupHandle == 0 || g.Handle == groupHandle);
                return removed > 0 || groupHandle == 0 ? StorageStatus.Ok : StorageStatus.InvalidHandle;
            });
        }

        public uint ChangeMembers(uint handle, uint groupHandle, uint[] members, bool add)
        {
            return ChangeBlock(handle, true, (state, block) =>
            {
                StoredGroup group = block.Groups.FirstOrDefault(g => g.Handle == groupHandle);
                if (group == null) return StorageStatus.InvalidHandle;
                foreach (uint member in members)
                {
                    group.Members.Remove(member);
                    if (add) group.Members.Add(member);
                }
                return StorageStatus.Ok;
            });
        }

        public uint GetMembers(uint handle, uint groupHandle, out uint[] members)
        {
            members = null;
            StoredGroup[] groups;
            uint status = GetGroups(handle, out groups);
            if (status != StorageStatus.Ok) return status;
            StoredGroup group = groups.FirstOrDefault(g => g.Handle == groupHandle);
            if (group == null) return StorageStatus.InvalidHandle;
            members = group.Members.ToArray();
            return StorageStatus.Ok;
        }

        public void Dispose()
        {
            application = 0;
        }

        /// <summary>
        /// Membership in any group of the block grants access here, whatever the group's Permission
        /// value. Read relies on this, but every change through ChangeBlock with ownerOnly still
        /// requires the owner. So a group never lets its members write in this stub, unlike the
        /// engine, where a group can grant write access as well as read.
        /// </summary>
        private bool IsMember(StoredBlock block, uint member)
        {
            return block.Groups.Any(g => g.Members.Contains(member) || g.Members.Contains(0xfffffff1));
        }

        private uint ChangeBlock(uint handle, bool ownerOnly, Func<StorageState, StoredBlock, uint> change)
        {
            return Change(true, state =>
            {
                StoredBlock block = state.Blocks.FirstOrDefault(b => b.Handle == handle);
                if (block == null) return StorageStatus.InvalidHandle;
                if (ownerOnly && block.Owner != application) return StorageStatus.NotPermitted;
                if (block.Locked && ownerOnly) return StorageStatus.BlockLocked;
                return change(state, block);
            });
        }

        /// <summary>
        /// Applies a change to the stored state and saves it when the change succeeds.
        /// </summary>
        private uint Change(bool requireSession, Func<StorageState, uint> change)
        {
            if (requireSession && !Connected)
            {
                return StorageStatus.NotConnected;
            }
            lock (fileLock)
            {
                StorageState state = Load();
                uint status = change(state);
                if (status == StorageStatus.Ok)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    using (FileStream file = new FileStream(path, FileMode.Create))
                    {
                        new XmlSerializer(typeof(StorageState)).Serialize(file, state);
                    }
                }
                return status;
            }
        }

        private StorageState Load()
        {
            lock (fileLock)
            {
                if (!File.Exists(path))
                {
                    return new StorageState();
                }
                using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    return (StorageState)new XmlSerializer(typeof(StorageState)).Deserialize(file);
                }
            }
        }
    }
}
