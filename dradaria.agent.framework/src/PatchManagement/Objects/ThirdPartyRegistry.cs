using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace dradaria.agent.framework.PatchManagement.Objects
{
    /// <summary>
    /// Provides access to the 'HKLM\SOFTWARE\Branovik Technologies\Patch Management' registry subkey.
    /// </summary>
    /// <remarks>
    /// It stores the details (name, version, install date) for third party patches.
    /// </remarks>
    internal class ThirdPartyRegistry
    {
        /// <summary> This method needs to be called each time the agent starts.</summary>
        /// <remarks> It checks if the Third Party Registry is already present on the system. 
        /// If it is not found, it will attempt to create it.</remarks>
        public static void Init()
        {
            // Init never creates the Branovik Technologies key itself; it only adds the Patch
            // Management subkey beneath an existing one, so a missing parent key only logs an
            // error and returns.
            string branovik = Branovik;
            RegistryKey branovikKey;
            try
            {
                // Opened writable because Init may create a subkey under it; a null result means
                // the key is absent, while an exception usually means access was denied.
                branovikKey = Registry.LocalMachine.OpenSubKey(branovik, true);
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled) { Logger.ErrorFormat("ThirdPartyRegistry.Init => Failed to open key [{0}]. {1}", branovik, ex); }
                return;
            }
            if (branovikKey == null)
            {
                if (Logger.IsErrorEnabled) { Logger.ErrorFormat("ThirdPartyRegistry.Init =>  Failed to open key [{0}]", branovik); }
                return;
            }

            // Create Patch Management key if it doesn't exist
            RegistryKey parentKey;
            try
            {
                parentKey = branovikKey.OpenSubKey(PatchManagement, true);
                // CreateSubKey also opens a key that already exists, so the prior OpenSubKey only
                // avoids a create call when the key is present.
                if (parentKey == null)
                    parentKey = branovikKey.CreateSubKey(PatchManagement);
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled) { Logger.ErrorFormat("ThirdPartyRegistry.Init => Failed to open/create key [{0}]. {1}", PatchManagement, ex); }
                return;
            }

            if (parentKey == null)
            {
                if (Logger.IsErrorEnabled) { Logger.ErrorFormat("ThirdPartyRegistry.Init => Initializing third party registry. Failed to create key [{0}]", PatchManagement); }
            }
        }

        /// <summary> Collects all of the GUIDs found in the Third Party Registry's sub keys.</summary>
        /// <returns>A dictionary of the third party entries, keyed by GUID</returns>
        public static Dictionary<string, ThirdPartyRegistry> GetThirdPartyRegistry()
        {
            // Callers always get a dictionary, which is empty when the key cannot be opened, so
            // they need no null check.
            Dictionary<string,ThirdPartyRegistry> registeredThirdPartyList = new Dictionary<string, ThirdPartyRegistry>();
            RegistryKey TPRegistry;
            try
            {
                TPRegistry = Registry.LocalMachine.OpenSubKey(Branovik + @"\" + ThirdPartyRegistry.PatchManagement, true);
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled) { Logger.ErrorFormat("ThirdPartyRegistry.GetThirdPartyRegistry => {0}", ex); }
                return registeredThirdPartyList;
            }

            if (TPRegistry == null)
            {
                if (Logger.IsErrorEnabled) { Logger.ErrorFormat("ThirdPartyRegistry.GetThirdPartyRegistry => Failed to open key [{0}]", Branovik + @"\" + ThirdPartyRegistry.PatchManagement); }
                return registeredThirdPartyList;
            }


            int cnt = 0;
            ThirdPartyRegistry tpReg;
            // Each subkey name is used as the GUID; subkeys that fail to read are logged and left
            // out, not removed.
            foreach (String guid in TPRegistry.GetSubKeyNames())
            {
                tpReg = new ThirdPartyRegistry(guid);
                if (tpReg.Read())
                {
                    // Subkey names are unique within one registry key, so Add cannot throw on a
                    // duplicate here.
                    registeredThirdPartyList.Add(guid, tpReg);
                    cnt++;
                    Logger.TraceFormat("Third party registry. ({0}) Guid[{1}] Name[{2}] Version[{3}] InstalledDate[{4}]", cnt, tpReg.Guid, tpReg.Name, tpReg.Version, tpReg.InstalledDate);
                }
                else
                {
                    if (Logger.IsErrorEnabled) { Logger.ErrorFormat("ThirdPartyRegistry.GetThirdPartyRegistry => Failed to read [{0}] from third party registry", guid); }
                }
            }
            return registeredThirdPartyList;

        }

        /// <summary>Removes guids from the Third Party Registry if they no longer exist on the device.</summary>
        public static void UpdateThirdPartyRegistry(List<string> guids)
        {
            RegistryKey TPRegistry;
            try
            {
                TPRegistry = Registry.LocalMachine.OpenSubKey(Branovik + @"\" + ThirdPartyRegistry.PatchManagement, true);
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled) { Logger.ErrorFormat("ThirdPartyRegistry.UpdateThirdPartyRegistry => {0}", ex); }
                return;
            }

            if (TPRegistry == null)
            {
                if (Logger.IsErrorEnabled) { Logger.ErrorFormat("ThirdPartyRegistry.UpdateThirdPartyRegistry => Failed to open key [{0}]", Branovik + @"\" + ThirdPartyRegistry.PatchManagement); }
                return;
            }
            
            // Stale names are collected first and deleted in a second pass, so the key is not
            // changed while its subkey list is walked.
            List<string> subKeys = new List<string>();
            foreach (string guid in TPRegistry.GetSubKeyNames())
            {
                bool exists = false;
                foreach(string protectionGuid in guids)
                {
                    // Registry key names are case-insensitive, so the comparison ignores case; an
                    // empty list marks every subkey for removal.
                    if (string.Compare(guid, protectionGuid, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        exists = true;
                        break;
                    }
                }
                if (exists == false)
                {
                    subKeys.Add(guid);
                }
            }

            int cnt = 0;
            foreach (string key in subKeys)
            {
                try
                {
                    // DeleteSubKey throws if the entry has subkeys of its own; that failure is
                    // logged and the remaining entries are still processed.
                    TPRegistry.DeleteSubKey(key);
                    cnt++;
                    Logger.TraceFormat("({0}) Removed[{1}] from third party registry",cnt, key);
                }
                catch (Exception ex)
                {
                    if (Logger.IsErrorEnabled)
                        { Logger.ErrorFormat("ThirdPartyRegistry.UpdateThirdPartyRegistry => {0}", ex); }
                }
            }
        }

        /// <summary>Initializes a new instance of the <see cref="ThirdPartyRegistry"/> class.</summary>
        /// <param name="guid">The GUID.</param>
        public ThirdPartyRegistry(string guid)
        {
            _guid = guid;
        }

        /// <summary>
        /// Builds an entry in memory only; nothing reaches the registry until Write is called.
        /// </summary>
        public ThirdPartyRegistry(string guid, string name, string version, string installedDate)
        {
            _guid = guid;
            _name = name;
            _version = version;
            _installedDate = installedDate;
        }

        /// <summary>Gets the GUID.</summary>
        /// <value>The GUID.</value>
        public string Guid { get { return _guid; } }

        /// <summary>Gets the name of the third party.
        /// <para>This property is only valid after a <see cref="ThirdPartyRegistry.Read"/> operation.</para></summary>
        /// <value>The the name of the third party.</value>
        public string Name { get { return _name; } }
        /// <summary>Gets the version of the third party.
        /// <para>This property is only valid after a <see cref="ThirdPartyRegistry.Read"/> operation.</para></summary>
        /// <value>The version of the third party.</value>
        public string Version { get { return _version; } }
        /// <summary>Gets the installed date of the third party.
        /// <para>This property is only valid after a <see cref="ThirdPartyRegistry.Read"/> operation.</para></summary>
        /// <value>The installed date of the third party.</value>
        public string InstalledDate { get { return _installedDate; } }
        /// <summary>
        /// Reads from this instance.
        /// </summary>
        public bool Read()
        {
            // Fields are reset first, so a failed read leaves empty strings rather than values
            // from an earlier read.
            _name = string.Empty;
            _version = string.Empty;
            _installedDate = string.Empty;
            if (String.IsNullOrEmpty(_guid))
            {
                if (Logger.IsErrorEnabled) { Logger.Error("ThirdPartyRegistry.Read => Invalid guid"); }
                return false;
            }
            RegistryKey selfKey = GetExistingSelfKey();
            // Read uses GetExistingSelfKey, which never creates the GUID subkey, so reading an
            // unknown GUID does not leave an empty entry behind.
            if (selfKey == null)
                return false;
            // A value that cannot be read or is not a string comes back null, yet Read still
            // returns true.
            _name = GetValue(selfKey, "Name");
            _version = GetValue(selfKey, "Version");
            _installedDate = GetValue(selfKey, "InstalledDate");

            return true;

        }
        /// <summary>
        /// Writes this instance.
        /// </summary>
        public bool Write()
        {
            //Name, Version and Installed date
            if (String.IsNullOrEmpty(_guid))
            {
                if (Logger.IsErrorEnabled) { Logger.Error("ThirdPartyRegistry.Write => Invalid guid"); }
                return false;
            }
            // GetSelfKey creates the GUID subkey when it is missing, so a first Write adds a new
            // entry.
            RegistryKey selfKey = GetSelfKey();
            if (selfKey == null)
                return false;
            // Each SetValue catches its own exceptions, so Write returns true even when a value
            // was not stored.
            SetValue(selfKey, "Name", _name);
            SetValue(selfKey, "Version", _version);
            SetValue(selfKey, "InstalledDate", _installedDate);
            Logger.TraceFormat("Wrote to registry Guid[{0}] [Name : {1}] [Version : {2}] [InstalledDate : {3}]", _guid, _name, _version, _installedDate);
            return true;
        }

        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="name">The name.</param>
        private string GetValue(RegistryKey key, string name)
        {
            string result;
            try
            {
                // A missing value yields the empty-string default; a value of another registry
                // type makes the cast throw, which is caught below and gives null.
                result = (string)key.GetValue(name, "");
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled)
                    { Logger.ErrorFormat("ThirdPartyRegistry.GetValue => Failed to read for Guid[{0}] Name[{1}]. [{2}]", _guid, name, ex); }
                result = null;
            }
            return result;
        }

        /// <summary>
        /// Sets the value.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="name">The name.</param>
        /// <param name="value">The value.</param>
        private void SetValue(RegistryKey key, string name, Object value)
        {
            try
            {
                // Values are always stored as REG_SZ; a null value throws and is logged here.
                key.SetValue(name, value, RegistryValueKind.String);
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled)
                    { Logger.ErrorFormat("ThirdPartyRegistry.SetValue => Failed to write Name[{0}] Value[{1}]. [{2}]", name, value, ex); }
            }
        }
        /// <summary>
        /// Gets the "self" subkey ie the one that identifies THIS third party.
        /// </summary>
        private RegistryKey GetExistingSelfKey()
        {
            // GetPatchManagementKey creates the Patch Management key if absent, so even a read can
            // create that parent key.
            RegistryKey pmKey = GetPatchManagementKey();
            if (pmKey == null)
                return null;

            RegistryKey selfKey;
            try
            {
                selfKey = pmKey.OpenSubKey(_guid, true);
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled)
                    { Logger.ErrorFormat("ThirdPartyRegistry.GetSelfKey => Failed open key [{0}]. {1}", _guid, ex); }
                selfKey = null;
            }
            return selfKey;
        }
        /// <summary>
        /// Gets the "self" subkey ie the one that identifies THIS third party.
        /// </summary>
        private RegistryKey GetSelfKey()
        {
            RegistryKey pmKey = GetPatchManagementKey();
            if (pmKey == null)
                return null;

            RegistryKey selfKey;
            try
            {
                // Opened writable so the same handle serves both Read and Write.
                selfKey = pmKey.OpenSubKey(_guid, true);
                if (selfKey == null)
                    selfKey = pmKey.CreateSubKey(_guid);
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled)
                { Logger.ErrorFormat("ThirdPartyRegistry.GetSelfKey => Failed open/create key [{0}]. {1}", _guid, ex); }
                selfKey = null;
            }
            return selfKey;
        }
        /// <summary>
        /// Gets the patch management key.
        /// </summary>
        private RegistryKey GetPatchManagementKey()
        {
            RegistryKey branovikKey = GetBranovikKey();
            if (branovikKey == null)
                return null;

            RegistryKey key;
            try
            {
                key = branovikKey.OpenSubKey(PatchManagement, true);
                if (key == null)
                    key = branovikKey.CreateSubKey(PatchManagement);
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled)
                    { Logger.ErrorFormat("ThirdPartyRegistry.GetPatchManagementKey => Failed to open/create key [{0}]. {1}", PatchManagement, ex); }
                key = null;
            }
            return key;
        }
        /// <summary>
        /// Gets the Branovik key.
        /// </summary>
        private RegistryKey GetBranovikKey()
        {
            RegistryKey key;
            try
            {
                // Unlike the keys below it, this key is only opened, never created; a null here
                // stops every read and write.
                key = Registry.LocalMachine.OpenSubKey(Branovik, true);
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled)
                    { Logger.ErrorFormat("ThirdPartyRegistry.GetBranovikKey => Failed to open key [{0}]. {1}", Branovik, ex); }
                key = null;
            }
            return key;
        }

        //private fields
        private static readonly AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(dradaria.agent.framework.PatchManagement.Managers.ThirdPartyMngr)), new log4net.Layout.PatternLayout("[%thread] %d <<*>> %m%n"), new log4net.Layout.PatternLayout("[%thread] %d <<*>> %m%n"));
        private string _name;
        private string _version;
        private string _installedDate;

        /// <summary>
        /// Relative to HKLM; a 32-bit process on 64-bit Windows is redirected to the WOW6432Node
        /// view.
        /// </summary>
        private const string Branovik = @"SOFTWARE\Branovik Technologies";
        private const string PatchManagement = "Patch Management";

        /// <summary>
        /// Readonly, so an instance always refers to the same subkey for its whole life.
        /// </summary>
        private readonly string _guid;
    }
}
