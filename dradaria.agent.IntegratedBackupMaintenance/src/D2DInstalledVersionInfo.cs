using System;
using ncCoreBackupClientLib;

namespace dradaria.agent.IntegratedBackupMaintenance
{
    /// <summary>
    /// The Backup Manager versions installed on this machine, as the backup engine reports them;
    /// 0.0.0.0 stands for "not installed".
    /// </summary>
    public class D2DInstalledVersionInfo
    {
        private readonly Version productVersion;
        private readonly Version updateVersion;

        public D2DInstalledVersionInfo(Version productVersion, Version updateVersion)
        {
            this.productVersion = productVersion;
            this.updateVersion = updateVersion;
        }

        public Version ProductVersion
        {
            get { return productVersion; }
        }

        public Version UpdateVersion
        {
            get { return updateVersion; }
        }

        public bool IsInstalled
        {
            get { return productVersion.Major > 0; }
        }

        /// <summary>
        /// Reads the installed versions from the backup engine.
        /// </summary>
        public static D2DInstalledVersionInfo Read(BackupClient engine)
        {
            return new D2DInstalledVersionInfo(engine.ProductVersion, engine.UpdateVersion);
        }
    }
}
