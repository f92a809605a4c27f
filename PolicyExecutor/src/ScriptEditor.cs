using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PolicyExecutor
{
    /// <summary>
    /// Writes the script elements of a read policy into one PowerShell file: the logging prelude
    /// first, then every element's script in policy order, nested branch and loop bodies after
    /// their own element.
    /// </summary>
    public class ScriptEditor
    {
        private List<ScriptElement> m_lScripts;

        public ScriptEditor(List<ScriptElement> lScripts)
        {
            m_lScripts = lScripts;
        }

        public string ScriptDir { get; set; }
        public string FileName { get; set; }
        public string LogDirectory { get; set; }
        public string LogLevel { get; set; }
        public string PolicyName { get; set; }

        /// <summary>
        /// The written script; set by Write.
        /// </summary>
        public string Script { get; private set; }

        /// <summary>
        /// Builds the script and saves it as ScriptDir\FileName.ps1.
        /// </summary>
        public void Write()
        {
            LogObject logObj = new LogObject(PolicyName, ScriptReader.getScript("Logger"), LogDirectory, LogLevel, ScriptDir);
            logObj.SubstituteParameters();

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(logObj.LogScript);
            foreach (ScriptElement element in m_lScripts)
            {
                appendElement(sb, element, logObj);
            }
            Script = sb.ToString();

            FileUtils.WriteFile(ScriptDir, StringUtils.ValidFileName(FileName) + ".ps1", Script);
        }

        private void appendElement(StringBuilder sb, ScriptElement element, LogObject logObj)
        {
            if (element == null)
            {
                return;
            }
            logObj.Script = element.Script;
            logObj.SubstituteLogStatements();
            sb.AppendLine(logObj.Script);

            List<ScriptElement> children = null;
            if (element is IfObj)
            {
                children = ((IfObj)element).IfObjects;
            }
            else if (element is ForeachObject)
            {
                children = ((ForeachObject)element).ForEachObjects;
            }
            else if (element is IfElseObject)
            {
                children = new List<ScriptElement>(((IfElseObject)element).IfObjects);
                children.AddRange(((IfElseObject)element).ElseObjects);
            }
            if (children != null)
            {
                foreach (ScriptElement child in children)
                {
                    appendElement(sb, child, logObj);
                }
            }
        }
    }
}
