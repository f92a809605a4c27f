/*
 * Loads module DLLs from the modules directory, downloading any that are absent, and hands out one
 * shared NBaseModule instance per class name. Both caches are static and guarded by a single lock
 * on assemblyMap, so concurrent first calls load an assembly and create an instance only once.
 */
using System;
using System.Collections;
using System.Reflection;
using System.IO;
using dradaria.agent.framework;
using dradaria.agent.framework.util;

namespace dradaria.agent.factory
{

    public class InstanceFactory
    {
	    /// <summary>
	    /// Maps assembly names to loaded Assemblies; an entry is added only after LoadFrom
	    /// succeeds.
	    /// </summary>
	    private static Hashtable assemblyMap = new Hashtable();
 	    /// <summary>
 	    /// Keyed by class name alone, so the same class name requested from two assemblies shares
 	    /// one entry.
 	    /// </summary>
 	    private static Hashtable instanceMap = new Hashtable();
        /// <summary>
        /// Resolves to a modules folder one level above the application's base directory.
        /// </summary>
        private static String LIB_DIRECTORY = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..\\modules\\");

        private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(InstanceFactory)));

        public static NBaseModule GetInstanceOfClass(string serviceID)
        {
            throw new Exception("Method not yet implemented");
        }

        /// <summary>
        /// Returns the cached instance for className if there is one. Otherwise it loads the
        /// assembly (downloading the DLL when the file is absent), finds the type
        /// case-insensitively and creates it through its public constructor. The instance is then
        /// cached. Errors propagate to the caller, and an assembly already loaded stays cached even
        /// if its type lookup throws.
        /// </summary>
        public static NBaseModule GetInstanceOfClass(string assemblyName, string className)
        {
            NBaseModule instance = null;
    
            lock(assemblyMap)
            {
				if (Logger.IsDebugEnabled)
				{
					Logger.Debug("Inside lock");
				}
				instance = (NBaseModule)instanceMap[className];//always returns a reference to an instance handled by factory
				if(instance==null) 
				{
					Assembly assembly = (Assembly)assemblyMap[assemblyName];//load new dll instance by dll name
					if(assembly==null)
					{
                        string dllFullPath = GetModulePath(assemblyName);
                        if (!File.Exists(dllFullPath))
                        {
                            String developmentUrl = ServiceToDllMap.Instance.getDownloadPath(assemblyName);
                            if (Logger.IsInfoEnabled)
                            {
                                Logger.InfoFormat("Preparing to download dll {0} from {1}", dllFullPath, developmentUrl);
                            }
                            FileDownloader.DownloadFromServer(developmentUrl, dllFullPath);
                        }

                        if (Logger.IsInfoEnabled)
                        {
                            Logger.Info("Preparing to load Dll: " + dllFullPath);
                        }
                        assembly = Assembly.LoadFrom(dllFullPath);
                        assemblyMap.Add(assemblyName, assembly);
                        if (Logger.IsInfoEnabled)
                        {
                            Logger.Info("Successfully loaded Dll: " + assemblyName);
                        }
					}
					Type type = assembly.GetType(className, true, true);
					if(type!=null)
					{
                        if (Logger.IsInfoEnabled)
                        {
                            Logger.Info("Preparing to retrieve singleton instance of : " + className);
                        }
						BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.CreateInstance;
						instance = type.InvokeMember(type.Name, flags, null,null,null) as NBaseModule;
						instanceMap.Add(className,instance);
                        if (Logger.IsInfoEnabled)
                        {
                            Logger.Info("Successfully retrieved singleton instance of : " + className);
                        }
                    }
				}

                if (Logger.IsDebugEnabled)
				{
						Logger.Debug("Leaving critical section and releasing lock");
				}
			}
		    return instance;
        }

        /// <summary>
        /// Confines module paths to the modules directory. The trailing separator makes the prefix
        /// test match only real children, so a sibling such as modules2 fails. A name like ..\x.dll
        /// resolves above the directory and throws.
        /// </summary>
        private static string GetModulePath(string assemblyName)
        {
            string baseDirectory = Path.GetFullPath(LIB_DIRECTORY);
            if (!baseDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseDirectory += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(Path.Combine(baseDirectory, assemblyName));
            if (!fullPath.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("Module path is outside the modules directory: " + assemblyName);
            }
            return fullPath;
        }
    }
}
