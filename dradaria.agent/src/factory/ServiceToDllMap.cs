using System;
using System.Collections;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.factory
{
    /// <summary>
    /// The module list of the server (ModuleListAll): for each service id the module file that
    /// runs it, the class in that file and where the file is downloaded from. IsUpdated stays
    /// false until the first list has been taken in.
    /// </summary>
    public class ServiceToDllMap
    {
        private static readonly ServiceToDllMap instance = new ServiceToDllMap();

        private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(ServiceToDllMap)));

        /// <summary>
        /// Service id (int) to its T_MMS_Module.
        /// </summary>
        private Hashtable moduleMap = new Hashtable();
        private bool isUpdated;

        private ServiceToDllMap()
        {
        }

        public static ServiceToDllMap Instance
        {
            get { return instance; }
        }

        public bool IsUpdated
        {
            get { return this.isUpdated; }
        }

        /// <summary>
        /// Replaces the map with the given module list. Entries without a service id or a file
        /// name are skipped; a null list leaves the map as it is.
        /// </summary>
        public void UpdateModuleMap(T_MMS_Module[] modules)
        {
            if (modules == null)
            {
                if (Logger.IsWarnEnabled) { Logger.Warn("ServiceToDllMap.UpdateModuleMap: no module list received, the map is kept."); }
                return;
            }

            Hashtable map = new Hashtable();
            foreach (T_MMS_Module module in modules)
            {
                if (module == null || !module.ServiceID.HasValue || string.IsNullOrEmpty(module.Filename))
                {
                    continue;
                }
                map[module.ServiceID.Value] = module;
            }

            lock (this)
            {
                this.moduleMap = map;
                this.isUpdated = true;
            }
            if (Logger.IsInfoEnabled) { Logger.InfoFormat("ServiceToDllMap.UpdateModuleMap: {0} services mapped.", map.Count); }
        }

        /// <summary>
        /// A copy of the map: service id to T_MMS_Module.
        /// </summary>
        public Hashtable getModuleMap()
        {
            lock (this)
            {
                return (Hashtable)this.moduleMap.Clone();
            }
        }

        /// <summary>
        /// The module of the service, or null when the server listed none.
        /// </summary>
        public T_MMS_Module getModule(int serviceID)
        {
            lock (this)
            {
                return (T_MMS_Module)this.moduleMap[serviceID];
            }
        }

        /// <summary>
        /// Download URL of the module that runs the service.
        /// </summary>
        public string getDownloadPath(int serviceID)
        {
            T_MMS_Module module = this.getModule(serviceID);
            if (module == null)
            {
                throw new Exception("No module is known for service " + serviceID);
            }
            return module.DownloadPath;
        }

        /// <summary>
        /// Download URL of the module file of that name (compared without case).
        /// </summary>
        public string getDownloadPath(string dllName)
        {
            lock (this)
            {
                foreach (T_MMS_Module module in this.moduleMap.Values)
                {
                    if (string.Equals(module.Filename, dllName, StringComparison.OrdinalIgnoreCase))
                    {
                        return module.DownloadPath;
                    }
                }
            }
            throw new Exception("No module is known with the file name " + dllName);
        }
    }
}
