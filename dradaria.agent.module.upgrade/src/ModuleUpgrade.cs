namespace dradaria.agent.module.upgrade
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.Serialization.Formatters.Soap;
    using dradaria.agent.framework;
    using dradaria.agent.framework.rpc;
    using dradaria.agent.framework.serverproxy;
    using dradaria.agent.framework.util;
    using Microsoft.Win32;

    /// <summary>
    /// The module upgrade task. The agent cannot replace module files it has loaded, so this
    /// module downloads the newer files into a staging folder and leaves a request in the Shared
    /// folder of the maintenance service: a SOAP-formatted Hashtable with SourceDirectory,
    /// DestDirectory, FileList and RestartServiceList. The maintenance service then stops the
    /// agent, copies the files over and starts it again. The connection string is written first,
    /// so the restarted agent finds its server settings.
    /// </summary>
    public class ModuleUpgrade : NBaseModule
    {
        public const string AGENT_SERVICENAME = "Windows Agent Service";
        private const string SharedRegistryKey = "SOFTWARE\\Branovik Technologies\\Windows Agent";
        private const string StagingFolderName = "upgrade";

        public ModuleUpgrade()
        {
            this.moduleName = "UpgradeModule.dll";
        }

        public override DTOResponse Execute(DTORequest taskParameter)
        {
            T_UpgradeStatusInfo status = new T_UpgradeStatusInfo();
            status.ApplianceID = ApplianceConfig.Instance.ApplianceID;
            string[] fileList = taskParameter.getTaskParameter()[Keys.UPGRADE_FILELIST] as string[];
            status.ModuleName = fileList == null ? string.Empty : string.Join(",", fileList);
            try
            {
                if (fileList == null || fileList.Length == 0)
                {
                    throw new Exception("The upgrade task lists no module files.");
                }

                new ConnectionWriter(Logger).Write();

                string modulesFolder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.Combine("..", "modules")));
                string stagingFolder = Path.Combine(modulesFolder, StagingFolderName);
                Directory.CreateDirectory(stagingFolder);

                List<string> versions = new List<string>();
                Dictionary<string, T_MMS_Module> modules = ListModules();
                foreach (string fileName in fileList)
                {
                    T_MMS_Module module;
                    if (!modules.TryGetValue(fileName, out module) || string.IsNullOrEmpty(module.DownloadPath))
                    {
                        throw new Exception("The server lists no download for module " + fileName);
                    }
                    if (!string.Equals(Path.GetFileName(fileName), fileName, StringComparison.Ordinal))
                    {
                        throw new Exception("The module file name is not a plain file name: " + fileName);
                    }
                    FileDownloader.DownloadFromServer(module.DownloadPath, Path.Combine(stagingFolder, fileName));
                    versions.Add(module.Version);
                    if (Logger.IsInfoEnabled) { Logger.InfoFormat("ModuleUpgrade: downloaded {0} version {1}", fileName, module.Version); }
                }

                string request = WriteUpdateRequest(stagingFolder, modulesFolder, fileList);
                status.Version = string.Join(",", versions.ToArray());
                status.Status = RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS;
                status.Message = "Module files staged; update requested in " + request;
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled) { Logger.Error("ModuleUpgrade: the upgrade failed.", e); }
                status.Status = RemoteExecutionTaskKeys.T_ACTIVITY_FAILED;
                status.Message = e.Message;
            }
            return new DTOResponse(status, taskParameter.TaskID);
        }

        /// <summary>
        /// The server's module list by file name.
        /// </summary>
        private static Dictionary<string, T_MMS_Module> ListModules()
        {
            Dictionary<string, T_MMS_Module> modules = new Dictionary<string, T_MMS_Module>(StringComparer.OrdinalIgnoreCase);
            T_MMS_Module[] list = ServerProxy.Instance.ListModules();
            if (list != null)
            {
                foreach (T_MMS_Module module in list)
                {
                    if (module != null && !string.IsNullOrEmpty(module.Filename))
                    {
                        modules[module.Filename] = module;
                    }
                }
            }
            return modules;
        }

        /// <summary>
        /// Writes the request for the maintenance service into its Shared folder (named in the
        /// registry, else Shared beside the agent) and returns its path. The file is written in
        /// the staging folder and then moved in, so the service never reads half of it; its
        /// write time is then set, which is the change the service watches for.
        /// </summary>
        private string WriteUpdateRequest(string sourceFolder, string destFolder, string[] fileList)
        {
            string sharedFolder = null;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SharedRegistryKey))
            {
                if (key != null)
                {
                    sharedFolder = key.GetValue(Keys.REGISTRY_KEY_SHARED) as string;
                }
            }
            if (sharedFolder == null)
            {
                sharedFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Shared");
            }
            Directory.CreateDirectory(sharedFolder);

            Hashtable info = new Hashtable();
            info[Keys.UPGRADE_SOURCEDIRECTORY] = sourceFolder;
            info[Keys.UPGRADE_DESTDIRECTORY] = destFolder;
            info[Keys.UPGRADE_FILELIST] = fileList;
            info[Keys.UPGRADE_RESTARTSERVICELIST] = new string[] { AGENT_SERVICENAME };

            string name = "ModuleUpgrade-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".xml";
            string path = Path.Combine(sharedFolder, name);
            string temp = Path.Combine(sourceFolder, name);
            using (FileStream stream = File.Create(temp))
            {
                new SoapFormatter().Serialize(stream, info);
            }
            File.Move(temp, path);
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
            if (Logger.IsInfoEnabled) { Logger.InfoFormat("ModuleUpgrade: update request written to {0}", path); }
            return path;
        }
    }
}
