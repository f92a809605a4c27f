/*
 * Builds the Backup Manager status reply for one task. It reads the installation status, component
 * version and profile flag from the IntegratedBackupConfig singleton, and the product and update
 * versions through a new BackupClient. It folds the state and message that
 * IntegratedBackupErrorManager holds for every IntegratedBackupMaint action into one worst state
 * and one joined message. The seven values go out as scan detail rows of a single T_Data, and any
 * exception inside the try becomes a reply whose text starts with 201.
 */
using System;
using System.Collections.Generic;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using ncCoreBackupClientLib;

namespace dradaria.agent.IntegratedBackupMaintenance
{
    /// <summary>
    /// Service 406, the Backup Manager status: the installation status and versions that
    /// IntegratedBackupConfig and the backup engine hold, whether the profile is applied, and the
    /// errors of the maintenance actions with the state their thresholds give. TaskHandler runs it
    /// on its first scan and whenever new installation information is available.
    /// </summary>
    public class IntegratedBackupStatusService : NBaseModule
    {
        /// <summary>
        /// Ranks the states by position, OK lowest and FAILED highest. A state missing from this
        /// array gets index -1, so it can never raise the worst state.
        /// </summary>
        private static readonly string[] StateOrder = { IntegratedBackupErrorManager.STATE_OK, IntegratedBackupErrorManager.STATE_WARN, IntegratedBackupErrorManager.STATE_FAILED };

        public IntegratedBackupStatusService() : base()
        {
            this.moduleName = "dradaria.agent.IntegratedBackupMaintenance.dll";
        }

        public override DTOResponse Execute(DTORequest taskParameter)
        {
            // These two values are read before the try, so a missing task ID throws out of Execute
            // instead of giving the 201 reply. Both replies carry the same scan time.
            string taskID = taskParameter.getTaskParameter()[Keys.TASK_ID].ToString();
            string currentTimeString = Utility.GetCurrentTimeString();
            try
            {
                IntegratedBackupConfig config = IntegratedBackupConfig.Instance;
                D2DInstalledVersionInfo installed = D2DInstalledVersionInfo.Read(new BackupClient());

                // The worst state over all actions, and the message of every action in error.
                string errorState = IntegratedBackupErrorManager.STATE_OK;
                List<string> errorMessages = new List<string>();
                foreach (string action in Enum.GetNames(typeof(IntegratedBackupMaint.IntegratedBackupInstallationCurrentAction)))
                {
                    string state = IntegratedBackupErrorManager.Instance.GetErrorState(action);
                    // Keeps the worst state seen so far: WARN, then OK, then FAILED ends as
                    // FAILED, and WARN followed by OK stays WARN.
                    if (Array.IndexOf(StateOrder, state) > Array.IndexOf(StateOrder, errorState))
                    {
                        errorState = state;
                    }
                    string message = IntegratedBackupErrorManager.Instance.GetErrorMessage(action);
                    // Actions without a message are left out. Two actions A and B with messages x
                    // and y give "A: x; B: y", and no messages give an empty string.
                    if (message != null)
                    {
                        errorMessages.Add(action + ": " + message);
                    }
                }

                T_Data data = new T_Data();
                // int.Parse throws on a non-numeric ID, and the catch turns that into the 201
                // reply.
                data.TaskID = int.Parse(taskID);
                data.LocalScanTime = currentTimeString;
                data.Cooked = new T_Cooked[]
                {
                    Cooked("INSTALLATION_STATUS", config.InstallationStatus.ToString()),
                    Cooked("PRODUCT_VERSION", installed.ProductVersion.ToString()),
                    Cooked("UPDATE_VERSION", installed.UpdateVersion.ToString()),
                    Cooked("COMPONENT_VERSION", config.InstalledComponentVersion),
                    Cooked("PROFILE_APPLIED", config.IsProfileApplied.ToString()),
                    Cooked("ERROR_STATE", errorState),
                    Cooked("ERROR_MESSAGE", String.Join("; ", errorMessages.ToArray()))
                };
                return new DTOResponse(new T_Data[] { data });
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error(ex);
                }
                return new DTOResponse(taskID, currentTimeString, ("201 " + ex.Message));
            }
        }

        private static T_Cooked Cooked(string scanDetail, string value)
        {
            T_Cooked cooked = new T_Cooked();
            cooked.ScanDetail = scanDetail;
            cooked.CookedData = value;
            return cooked;
        }
    }
}
