/*
 * Holds three file-system paths in one shared instance, with hard-coded defaults that any caller
 * can overwrite. The static readonly field builds that instance once when the type is initialized.
 * The private constructor keeps code outside the class from creating another. Every reader sees a
 * value as soon as any setter changes it, and the setters take no lock.
 */
using System.Web;
using System.Timers;
using Microsoft.Win32;
using System.Security.Cryptography;

namespace dradaria.agent.framework.Communication.APC
{
    public class TemporaryPandaAndRepositoryConfig
    {
        private string localRepositoryPath = @"C:\Temp\ProbeRepository\Agent Local";
        /// <summary>
        /// The other two defaults are written out in full as paths under this directory, so setting
        /// ProbeRepositoryPath does not move LocalRepositoryPath or UninstallerCatalogFile.
        /// </summary>
        private string probeRepositoryPath = @"C:\Temp\ProbeRepository";
        private string uninstallerCatalogFile = @"C:\Temp\ProbeRepository\Uninstallers\UninstallerMapping.xml";
        private static readonly TemporaryPandaAndRepositoryConfig instance = new TemporaryPandaAndRepositoryConfig();

        private TemporaryPandaAndRepositoryConfig() 
        {
        }
        public static TemporaryPandaAndRepositoryConfig Instance
        {
            get { return TemporaryPandaAndRepositoryConfig.instance; }
        }
  
        public string LocalRepositoryPath
        {
            get { return localRepositoryPath; }
            set { localRepositoryPath = value; }
        }

        public string ProbeRepositoryPath
        {
            get { return probeRepositoryPath; }
            set { probeRepositoryPath = value; }
        }

        public string UninstallerCatalogFile
        {
            get { return uninstallerCatalogFile; }
            set { uninstallerCatalogFile = value; }
        }

    }



}
