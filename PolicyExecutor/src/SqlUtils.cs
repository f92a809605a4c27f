/*
 * Attaches and detaches SQL Server databases over a Windows-authenticated connection to master,
 * collecting server messages in a list that the InfoMessage handler fills. Each public operation
 * clears that list, runs one command, and throws an Exception carrying the concatenated messages
 * when it judges the operation failed. Callers can also read the list afterwards through
 * getResults or getResultsMessage.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;

namespace PolicyExecutor
{
    public class SqlUtils
    {
        /// <summary>
        /// Shared by both operations and the event handler; its contents belong to the most recent
        /// call.
        /// </summary>
        private List<string> resultMessages = new List<string>();

        public void AttachDatabase(string serverName, string databaseName, string dataFile, string logFile)
        {
            resultMessages.Clear();
            string connectionString = string.Format("Server={0};Database=master;Integrated Security=True;Connection Timeout=600",
            serverName);

            using (SqlConnection con = new SqlConnection(connectionString))
            {
                con.InfoMessage += new SqlInfoMessageEventHandler(conn_InfoMessage);
                // With this set, server errors of severity 16 or lower arrive as InfoMessage
                // events instead of exceptions, so they end up in resultMessages.
                con.FireInfoMessageEventOnUserErrors = true;
                // Opened outside the try, so a connection failure propagates directly rather than
                // being collected.
                con.Open();
                try
                {
                    System.Text.StringBuilder queryString = new System.Text.StringBuilder();
                    // Closing brackets are doubled to keep the name inside the bracketed
                    // identifier: "a]b" becomes [a]]b].
                    queryString.AppendFormat(@"CREATE DATABASE [{0}] ON", (databaseName ?? string.Empty).Replace("]", "]]"));
                    queryString.AppendFormat(@" ( FILENAME = '{0}' )", (dataFile ?? string.Empty).Replace("'", "''"));
                    // Without a log file the server is asked to rebuild the log; with one, both
                    // files are attached as given.
                    if (string.IsNullOrEmpty(logFile))
                    {
                        queryString.Append(" FOR ATTACH_REBUILD_LOG");
                    }
                    else
                    {
                        queryString.AppendFormat(@" LOG ON ( FILENAME = '{0}' )", logFile.Replace("'", "''"));
                        queryString.Append(" FOR ATTACH");
                    }

                    SqlCommand cmd = new SqlCommand(queryString.ToString(), con);
                    cmd.ExecuteNonQuery();

                }
                catch (Exception ex)
                {
                    this.resultMessages.Add("Exception:" + ex.Message);
                }
                con.Close();
            }

            // Any collected entry fails the attach, informational messages included, since all of
            // them go into the same list.
            if (this.getResults().Count>0)
            {
             throw new Exception(this.getResultsMessage());   
            }
        }


        public void DetachDatabase(string serverName, string databaseName, bool updateStats)
        {
            resultMessages.Clear();
            int detachRc = 0;
            string connectionString = string.Format("Server={0};Database=master;Integrated Security=True;Connection Timeout=600",
            serverName);

            using (SqlConnection con = new SqlConnection(connectionString))
            {
                con.InfoMessage += new SqlInfoMessageEventHandler(conn_InfoMessage);
                // Here errors raise SqlException, which the catch below turns into the -999
                // sentinel.
                con.FireInfoMessageEventOnUserErrors = false;
                con.Open();
                try
                {
                    System.Text.StringBuilder queryString = new System.Text.StringBuilder();
                    queryString.Append("EXEC master.dbo.sp_detach_db @dbname = @dbname");
                    if (updateStats == false)
                    {
                        queryString.Append(",@skipchecks ='true'");
                    }
                    SqlCommand cmd = new SqlCommand(queryString.ToString(), con);
                    // The name travels as a parameter, so no escaping is needed; null becomes an
                    // empty string.
                    cmd.Parameters.AddWithValue("@dbname", databaseName ?? string.Empty);
                    detachRc = cmd.ExecuteNonQuery();

                }
                catch (Exception ex)
                {
                    this.resultMessages.Add("Exception:" + ex.Message);
                    detachRc=-999;
                }
                con.Close();
            }

            // Only the catch path throws; messages gathered during a successful detach are kept
            // but do not fail it.
            if (detachRc==-999)
            {
            throw new Exception(this.getResultsMessage());  
            }
        }

        private void conn_InfoMessage(object sender, SqlInfoMessageEventArgs e)
        {
            Console.WriteLine("InfoMessage Handled Error Level-" + e.Errors[0].Class.ToString() + ":" + e.Message);
            resultMessages.Add(e.Message);
        }

        /// <summary>
        /// Messages are joined with no separator.
        /// </summary>
        public string getResultsMessage()
        {
            System.Text.StringBuilder returnstr = new StringBuilder();
            foreach (string s in this.resultMessages)
            {
                returnstr.Append(s);
            }
            return returnstr.ToString();
        }

        /// <summary>
        /// Returns the live list, so a later AttachDatabase or DetachDatabase call clears what the
        /// caller holds.
        /// </summary>
        public List<string> getResults()
        {
            return this.resultMessages;
        }


    }
}
