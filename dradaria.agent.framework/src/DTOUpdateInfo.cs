/*
 * Holds the parameters of an update task and checks, before the task runs, that the fields its
 * kind needs are filled in. TaskId selects the kind. A module upgrade needs source and destination
 * directories, a file list and a list of services to restart. A normal upgrade needs the installer
 * name, URL and checksum, for the agent or the probe depending on the deploy type in
 * ApplianceConfig. Validate stops at the first gap, writes a message into ErrorMessage and returns
 * false.
 */
using System;

namespace dradaria.agent.framework
{
    public class DTOUpdateInfo
    {
        /// <summary>
        /// An unset task id is 0, and Validate rejects any value that matches neither
        /// UpdateInfoType.ModuleUpgrade nor UpdateInfoType.NormalUpgrade.
        /// </summary>
        private int taskId;

        /// <summary>
        /// String fields start as empty strings, so their getters return non-null unless a caller
        /// assigns null; Validate still tests for null as well as blank.
        /// </summary>
        private string version = "";
        private string errorMessage = "";

        private string wspInstallName = "";
        private string wspInstallURL = "";
        private string wspInstallMD5 = "";
        /// <summary>
        /// Validate never reads the size fields, so a zero size passes for both the probe and the
        /// agent installer.
        /// </summary>
        private int wspInstallSize = 0;

        private string agentInstallName = "";
        private string agentInstallURL = "";
        private string agentInstallMD5 = "";
        private int agentInstallSize = 0;

        /// <summary>
        /// Validate does not read AllowReboot; it is only carried along with the task.
        /// </summary>
        private bool allowReboot = false;

        /// <summary>
        /// These start as null and are checked only for a module upgrade, where null and empty are
        /// both rejected.
        /// </summary>
        private string sourceDirectory = null;
        private string destDirectory = null;
        private string[] fileArray = null;
        private String[] restartServiceArray = null;        

        public DTOUpdateInfo()
        {
        }

        public int TaskId
        {
            get { return taskId; }
            set { taskId = value; }
        }

        public string Version
        {
            get { return version; }
            set { version = value; }
        }

        public string ErrorMessage
        {
            get { return errorMessage; }
            set { errorMessage = value; }
        }

        public string WSPInstallName
        {
            get { return wspInstallName; }
            set { wspInstallName = value; }
        }

        public string WSPInstallURL
        {
            get { return wspInstallURL; }
            set { wspInstallURL = value; }
        }

        public string WSPInstallMD5
        {
            get { return wspInstallMD5; }
            set { wspInstallMD5 = value; }
        }

        public int WSPInstallSize
        {
            get { return wspInstallSize; }
            set { wspInstallSize = value; }
        }

        public string AgentInstallName
        {
            get { return agentInstallName; }
            set { agentInstallName = value; }
        }

        public string AgentInstallURL
        {
            get { return agentInstallURL; }
            set { agentInstallURL = value; }
        }

        public string AgentInstallMD5
        {
            get { return agentInstallMD5; }
            set { agentInstallMD5 = value; }
        }

        public int AgentInstallSize
        {
            get { return agentInstallSize; }
            set { agentInstallSize = value; }
        }

        public bool AllowReboot
        {
            get { return allowReboot; }
            set { allowReboot = value; }
        }

        public string SourceDirectory
        {
            get { return sourceDirectory; }
            set { sourceDirectory = value; }
        }

        public string DestDirectory
        {
            get { return destDirectory; }
            set { destDirectory = value; }
        }

        public string[] FileArray
        {
            get { return fileArray; }
            set { fileArray = value; }
        }

        public string[] RestartServiceArray
        {
            get { return restartServiceArray; }
            set { restartServiceArray = value; }
        }

        /// <summary>
        /// Returns true only if every field required by the task's kind is present. A string made
        /// only of whitespace counts as empty because it is trimmed first. The order of the checks
        /// decides which message is reported when several fields are missing.
        /// </summary>
        public bool Validate()
        {
            if (TaskId == (int)UpdateInfoType.ModuleUpgrade)
            {
                if (SourceDirectory == null || SourceDirectory.Trim().Length == 0)
                {
                    ErrorMessage = string.Format("Source directory is empty, module upgrade has been cancelled.");
                    return false;
                }

                if (DestDirectory == null || DestDirectory.Trim().Length == 0)
                {
                    ErrorMessage = string.Format("Destination directory is empty, module upgrade has been cancelled.");
                    return false;
                }

                // Only the array length is checked, not its elements, so an array holding one
                // blank entry passes.
                if (FileArray == null || FileArray.Length == 0)
                {
                    ErrorMessage = string.Format("File array is empty, module upgrade has been cancelled.");
                    return false;
                }

                // The restart list must also be non-empty; a module upgrade with no services to
                // restart is rejected.
                if (RestartServiceArray == null || RestartServiceArray.Length == 0)
                {
                    ErrorMessage = string.Format("Restart service array is empty, module upgrade has been cancelled.");
                    return false;
                }
            }
            else if (TaskId == (int)UpdateInfoType.NormalUpgrade)
            {
                // The deploy type is read from the shared configuration at the moment Validate
                // runs, so the same object can pass or fail depending on that setting. The agent
                // deploy type checks the Agent fields, and every other type checks the WSP (probe)
                // fields.
                Boolean isAgent = ApplianceConfig.Instance.DeployType == ApplianceConfig.AgentDeployType.agent;
                if (isAgent)
                {
                    if (AgentInstallName == null || AgentInstallName.Trim().Length == 0)
                    {
                        ErrorMessage = string.Format("Agent install name is empty, upgrade has been cancelled.");
                        return false;
                    }

                    if (AgentInstallURL == null || AgentInstallURL.Trim().Length == 0)
                    {
                        ErrorMessage = string.Format("Agent install URL is empty, upgrade has been cancelled.");
                        return false;
                    }

                    if (AgentInstallMD5 == null || AgentInstallMD5.Trim().Length == 0)
                    {
                        ErrorMessage = string.Format("Agent install checksum is empty, upgrade has been cancelled.");
                        return false;
                    }
                }
                else
                {
                    if (WSPInstallName == null || WSPInstallName.Trim().Length == 0)
                    {
                        ErrorMessage = string.Format("Probe install name is empty, upgrade has been cancelled.");
                        return false;
                    }                    

                    if (WSPInstallURL == null || WSPInstallURL.Trim().Length == 0)
                    {
                        ErrorMessage = string.Format("Probe install URL is empty, upgrade has been cancelled.");
                        return false;
                    }

                    if (WSPInstallMD5 == null || WSPInstallMD5.Trim().Length == 0)
                    {
                        ErrorMessage = string.Format("Probe install checksum is empty, upgrade has been cancelled.");
                        return false;
                    }             
                }
            }
            else
            {
                // The message includes the numeric TaskId that was rejected.
                ErrorMessage = string.Format("Invalid task id {0}, upgrade has been cancelled.", TaskId);
                return false;
            }
            // ErrorMessage is not cleared on success, so a message left by an earlier failed call
            // stays readable after a later call passes.
            return true;
        }
    }
}
