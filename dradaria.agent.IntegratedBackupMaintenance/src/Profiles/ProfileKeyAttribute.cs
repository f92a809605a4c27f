using System;

namespace dradaria.agent.IntegratedBackupMaintenance.Profiles
{
    /// <summary>
    /// Names the key of the server's BackupManager configuration that a profile property is set
    /// from. Matched exactly, case-sensitively.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class ProfileKeyAttribute : Attribute
    {
        private readonly string name;

        public ProfileKeyAttribute(string name)
        {
            this.name = name;
        }

        public string Name
        {
            get { return name; }
        }
    }
}
