/*
 * Logs on with a SQL account to the job database, runs one query over its Jobs and
 * JobHistorySummary tables, and turns each result row into a dictionary of BackupKeys fields. The
 * connection, command and reader sit in nested using blocks, so each is closed even when a call
 * throws. The eight query columns are read by position through Column, so every value comes back
 * as a string, with NULL as empty.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using dradaria.agent.framework.AssetDiscovery;

namespace dradaria.agent.framework.localAssetScanner
{
    /// <summary>
    /// Reads the backup jobs from the job database of the backup server on this machine, as rows
    /// of the BackupJob table (BackupKeys.BACKUPSET_FIELDS).
    /// </summary>
    public static class BackupExecDiscovery
    {
        /// <summary>
        /// Seconds the job query may run before ExecuteReader throws; without it SqlCommand allows
        /// 30.
        /// </summary>
        private const int COMMAND_TIMEOUT_SECONDS = 60;

        /// <summary>
        /// One row per job definition with the status of its last two runs (an empty status when
        /// it has not run).
        /// </summary>
        private const string JOBS_QUERY =
            "SELECT CAST(j.JobID AS nvarchar(64)), j.Name, CAST(j.JobType AS nvarchar(32)), j.ServerName, j.SelectionSummary, " +
            "CONVERT(nvarchar(19), j.NextDueDate, 120), " +
            "(SELECT TOP 1 CAST(h.FinalJobStatus AS nvarchar(32)) FROM JobHistorySummary h WHERE h.JobID = j.JobID ORDER BY h.ActualStartTime DESC), " +
            "(SELECT CAST(h.FinalJobStatus AS nvarchar(32)) FROM JobHistorySummary h WHERE h.JobID = j.JobID ORDER BY h.ActualStartTime DESC OFFSET 1 ROWS FETCH NEXT 1 ROWS ONLY) " +
            "FROM Jobs j ORDER BY j.Name";

        /// <summary>
        /// Logs on with the given SQL account to dbName of the instance on targetUri (the default
        /// instance when dbInstance is empty). Errors come out as exceptions.
        /// </summary>
        public static List<Dictionary<String, String>> DoBackupExecDiscovery(AgentLog logger, String dbInstance, String username, String password, String dbName, String targetUri)
        {
            List<Dictionary<String, String>> jobs = new List<Dictionary<String, String>>();

            SqlConnectionStringBuilder connection = new SqlConnectionStringBuilder();
            // Example: targetUri "host" with dbInstance "INST" gives the data source "host\INST";
            // a null or empty dbInstance leaves just "host".
            connection.DataSource = String.IsNullOrEmpty(dbInstance) ? targetUri : targetUri + "\\" + dbInstance;
            connection.InitialCatalog = dbName;
            connection.UserID = username;
            connection.Password = password;

            // Only the data source and database name are logged, not the account or its password.
            if (logger.IsDebugEnabled) logger.DebugFormat("DoBackupExecDiscovery: reading jobs from {0}, database {1}.", connection.DataSource, dbName);

            using (SqlConnection sql = new SqlConnection(connection.ConnectionString))
            {
                sql.Open();
                using (SqlCommand command = new SqlCommand(JOBS_QUERY, sql))
                {
                    command.CommandTimeout = COMMAND_TIMEOUT_SECONDS;
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Dictionary<String, String> job = new Dictionary<String, String>();
                            // Every row gets the same discovery type constant in addition to its
                            // eight column values.
                            CimHelper.AddDataValue(job, BackupKeys.BACKUP_DISCOVERYTYPE, BackupKeys.DISCOVERY_TYPE_BACKUP_EXEC);
                            // Positions follow the SELECT list of JOBS_QUERY: 0 job id, 1 name, 2
                            // type, 3 server, 4 selection summary, 5 next due date as yyyy-mm-dd
                            // hh:mi:ss (style 120), 6 last run status, 7 the run before;
                            // reordering the query means reordering these.
                            CimHelper.AddDataValue(job, BackupKeys.BACKUP_JOBGUID, Column(reader, 0));
                            CimHelper.AddDataValue(job, BackupKeys.BACKUP_JOBNAME, Column(reader, 1));
                            CimHelper.AddDataValue(job, BackupKeys.BACKUP_JOBTYPE, Column(reader, 2));
                            CimHelper.AddDataValue(job, BackupKeys.BACKUP_DEVICENAME, Column(reader, 3));
                            CimHelper.AddDataValue(job, BackupKeys.BACKUP_SETDESC, Column(reader, 4));
                            CimHelper.AddDataValue(job, BackupKeys.BACKUP_JOBSCHEDULE, Column(reader, 5));
                            CimHelper.AddDataValue(job, BackupKeys.BACKUP_CURSTAT, Column(reader, 6));
                            CimHelper.AddDataValue(job, BackupKeys.BACKUP_PREVSTAT, Column(reader, 7));
                            jobs.Add(job);
                        }
                    }
                }
            }

            if (logger.IsInfoEnabled) logger.InfoFormat("DoBackupExecDiscovery: {0} backup jobs found.", jobs.Count);
            return jobs;
        }

        /// <summary>
        /// GetString needs a text column, which is why the query casts the id, type, date and
        /// statuses to nvarchar; a NULL, such as the status of a job that has not run, becomes an
        /// empty string.
        /// </summary>
        private static String Column(SqlDataReader reader, int index)
        {
            return reader.IsDBNull(index) ? String.Empty : reader.GetString(index);
        }
    }
}
