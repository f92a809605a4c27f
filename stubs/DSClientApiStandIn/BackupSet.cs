// Stand-in for the DS-Client backup API: a backup set as the DS-Client's data file lists it
// (see ApiFactory).
using System.Xml;

namespace AsigraDSClientApi
{
    public class BackupSet
    {
        private readonly int id;
        private readonly string name;
        private readonly string computerName;
        private readonly EBackupDataType dataType;
        private readonly string lastBackup;

        internal BackupSet(XmlElement element)
        {
            id = int.Parse(element.GetAttribute("id"));
            name = element.GetAttribute("name");
            computerName = element.GetAttribute("computer");
            dataType = (EBackupDataType)System.Enum.Parse(typeof(EBackupDataType), "EBackupDataType__" + element.GetAttribute("dataType"));
            lastBackup = element.GetAttribute("lastBackup");
        }

        public int getID()
        {
            return id;
        }

        public string getName()
        {
            return name;
        }

        public string getComputerName()
        {
            return computerName;
        }

        public EBackupDataType getDataType()
        {
            return dataType;
        }

        /// <summary>
        /// The last activity of that type, or null when the set has never run one.
        /// </summary>
        public ActivityInfo getLastActivityOfType(EActivityType type)
        {
            if (type != EActivityType.EActivityType__Backup || string.IsNullOrEmpty(lastBackup))
            {
                return null;
            }
            ActivityInfo activity = new ActivityInfo();
            activity.start_time = int.Parse(lastBackup);
            return activity;
        }
    }
}
