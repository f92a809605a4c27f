/*
 * Prepares a logging preamble script and rewrites logging calls in a policy script. The caller
 * sets LogScript and the other settings through the constructor and assigns Script separately.
 * SubstituteParameters fills the %id%...%id% placeholders in LogScript, creating the log directory
 * first. SubstituteLogStatements rewrites Log(level, text) calls in Script into write-log
 * commands. The two methods work on different properties and can run in either order.
 */
using System;
using System.Collections.Generic;
using System.IO;

using System.Text.RegularExpressions;

namespace PolicyExecutor
{
    public class LogObject
    {
        /// <summary>
        /// Placeholders are exact, case-sensitive text matched by String.Replace. Every occurrence
        /// in LogScript is replaced.
        /// </summary>
        private const String ID_LOGLEVEL = "%id%LOGLEVEL%id%";
        private const String ID_LOGTIME = "%id%LOGTIME%id%";        
        private const String ID_LOGPOLICYNAME = "%id%POLICYNAME%id%";
        private const String ID_LOGENABLED = "%id%LOGENABLED%id%";
        private const String ID_LOGFILE = "%id%LOGFILE%id%";

        /// <summary>
        /// A new GUID without hyphens, upper-cased to 32 hex characters, generated once per
        /// instance.
        /// </summary>
        private String m_strGuid;

        public string LogScript { get; set; }
        public string Script { get; set; }
        public string Name { get; set; }
        public string Level { get; set; }
        public string LogDir { get; set; }
        public string ScriptDir { get; set; }

        /// <summary>
        /// Public list of ScriptArgument objects, created empty with each instance.
        /// </summary>
        public List<ScriptArgument> args = new List<ScriptArgument>();

        public LogObject(string strScriptName, string strLogScript, string strLogDir, string strLogLevel, string strScriptDir)
        {
            this.LogScript = strLogScript;
            // The script name goes through StringUtils.ValidFileName because it later becomes part
            // of the log file path.
            this.Name = StringUtils.ValidFileName(strScriptName);
            this.Level = strLogLevel;
            this.LogDir = strLogDir;
            this.ScriptDir = strScriptDir;
            m_strGuid = System.Guid.NewGuid().ToString().Replace("-","").ToUpper();
        }

        /// <summary>
        /// The order matters: createLogDirectory runs first so that an empty LogDir is replaced by
        /// the default before setLogFile builds the path from it. A null LogScript makes the first
        /// Replace throw, and that error comes back wrapped.
        /// </summary>
        public void SubstituteParameters()
        {
           
            try
            {
                createLogDirectory();
                setLogEnabled();
                setScriptName();
                setExecutionTime();
                setLogLevel();
                setLogFile();
            }
            catch (System.Exception ex)
            {
                // Only the message is kept, and the original exception type and stack are not
                // attached.
                throw new System.Exception("Logging Substitute Parameters " + ex.Message);
            }
        }

        public void SubstituteLogStatements()
        {
            try
            {
                // Turns, for example, Log(2, "Started") into write-log -level 2 -info "Started".
                // Only levels 1 to 3 match, so Log(4, x) is left as is. The text ends at the first
                // closing parenthesis, and "Log(" matches even at the end of a longer name. Script
                // must be set first.
                this.Script = System.Text.RegularExpressions.Regex.Replace(this.Script, "Log" + Regex.Escape("(") + "\\s*([1-3]),\\s*([^)]*)\\s*" + Regex.Escape(")"), "write-log -level ${1} -info ${2}");
            }
            catch (System.Exception ex)
            {
                throw new System.Exception("Logging SubstituteLogStatements" + ex.Message);
            }

        }

        private void createLogDirectory()
        {
            // An empty or null LogDir falls back to c:\autologs, and CreateDirectory also creates
            // any missing parents.
            if (string.IsNullOrEmpty(LogDir))
                LogDir = "c:\\autologs";
            if (!System.IO.Directory.Exists(LogDir))
                System.IO.Directory.CreateDirectory(LogDir);
        }

        private void setLogEnabled()
        {
            // Inserts the PowerShell literal $True, so logging is always switched on in the
            // generated script.
            LogScript = LogScript.Replace(ID_LOGENABLED,"$True");
        }

        private void setScriptName()
        {
            // Builds ScriptDir\Name with a literal backslash, so ScriptDir should not end in one.
            LogScript = LogScript.Replace(ID_LOGPOLICYNAME, ScriptDir + "\\" + Name);
        }
        private void setLogFile()
        {
            // The log file path is LogDir\Name. It depends on createLogDirectory having already
            // set LogDir.
            LogScript = LogScript.Replace(ID_LOGFILE, LogDir + "\\" + Name);
        }

        private void setExecutionTime()
        {
            // Uses the local time in the current culture's default format, wrapped in double
            // quotes so the script receives a string literal.
            LogScript = LogScript.Replace(ID_LOGTIME, "\"" + System.DateTime.Now.ToString() + "\"");
        }

        private void setLogLevel()
        {
            // Inserts Level verbatim; no range or format check is applied.
            LogScript = LogScript.Replace(ID_LOGLEVEL, Level);
        }
    }
}
