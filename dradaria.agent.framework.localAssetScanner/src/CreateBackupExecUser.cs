using System;
using System.Data.SqlClient;

namespace dradaria.agent.framework.localAssetScanner
{
    /// <summary>
    /// Makes sure the discovery's SQL account can read the job database: logs on to the instance
    /// with the agent's own Windows account and creates the login, the database user and its read
    /// role where they are missing.
    /// </summary>
    public static class CreateBackupExecUser
    {
        private const String DEFAULT_INSTANCE = "MSSQLSERVER";

        private const String CREATE_LOGIN =
            "IF NOT EXISTS (SELECT 1 FROM sys.server_principals WHERE name = @login) " +
            "BEGIN DECLARE @sql nvarchar(max) = N'CREATE LOGIN ' + QUOTENAME(@login) + N' WITH PASSWORD = ' + QUOTENAME(@password, '''') + N', CHECK_POLICY = OFF'; " +
            "EXEC sp_executesql @sql; END";

        private const String CREATE_USER =
            "IF NOT EXISTS (SELECT 1 FROM sys.database_principals WHERE name = @login) " +
            "BEGIN DECLARE @sql nvarchar(max) = N'CREATE USER ' + QUOTENAME(@login) + N' FOR LOGIN ' + QUOTENAME(@login); EXEC sp_executesql @sql; END; " +
            "IF IS_ROLEMEMBER('db_datareader', @login) = 0 EXEC sp_addrolemember 'db_datareader', @login";

        /// <summary>
        /// Returns an empty string when the account is ready, otherwise the reason it could not be
        /// set up (the discovery may still work when the account was set up by hand).
        /// </summary>
        public static String Execute(AgentLog logger, String targetUri, String username, String password, String dbInstance, String dbName)
        {
            try
            {
                SqlConnectionStringBuilder connection = new SqlConnectionStringBuilder();
                connection.DataSource = (String.IsNullOrEmpty(dbInstance) || dbInstance.Equals(DEFAULT_INSTANCE, StringComparison.OrdinalIgnoreCase))
                    ? targetUri
                    : targetUri + "\\" + dbInstance;
                connection.InitialCatalog = dbName;
                connection.IntegratedSecurity = true;

                using (SqlConnection sql = new SqlConnection(connection.ConnectionString))
                {
                    sql.Open();
                    Run(sql, CREATE_LOGIN, username, password);
                    Run(sql, CREATE_USER, username, null);
                }

                if (logger.IsInfoEnabled) logger.InfoFormat("CreateBackupExecUser: account {0} can read database {1} on {2}.", username, dbName, connection.DataSource);
                return String.Empty;
            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled) logger.ErrorFormat("CreateBackupExecUser: {0}", ex.Message);
                return String.Format("Could not set up the discovery account {0} on database {1}: {2}", username, dbName, ex.Message);
            }
        }

        private static void Run(SqlConnection sql, String text, String login, String password)
        {
            using (SqlCommand command = new SqlCommand(text, sql))
            {
                command.Parameters.AddWithValue("@login", login);
                if (password != null)
                {
                    command.Parameters.AddWithValue("@password", password);
                }
                command.ExecuteNonQuery();
            }
        }
    }
}
