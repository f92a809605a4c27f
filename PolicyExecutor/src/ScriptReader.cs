/*
 * Static reader that looks up script data by resource id through XmlScriptRepository. getScript
 * decodes the stored text from Base64 and turns the bytes into an ASCII string. The other methods
 * return the repository's parameters, description, id or XML attributes unchanged. Every method
 * catches any exception and throws it again, so failures reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.XPath;
using System.Xml.Linq;
using System.Linq.Expressions;

namespace PolicyExecutor
{
    public static class ScriptReader
    {
        /// <summary>
        /// Empty static constructor, so class setup does no work.
        /// </summary>
        static ScriptReader()
        {
        }

        public static string getScript(string strResourceId)
        {
            try
            {
                // The repository text must be valid Base64. If it is not, Convert.FromBase64String
                // throws a FormatException, which is rethrown to the caller.
                byte[] data = System.Convert.FromBase64String(XmlScriptRepository.Script(strResourceId));
                // ASCII decoding turns any byte above 127 into a question mark, so only 7-bit
                // script text comes through unchanged.
                return System.Text.Encoding.ASCII.GetString(data);
            }
            catch (Exception ex)
            {
                string strMsg = ex.Message;
                throw ex;
            }
        }

        public static List<ScriptArgument> getInputParameters(string strResourceId)
        {
            try
            {
                return XmlScriptRepository.InputParameters(strResourceId);
            }
            catch (Exception ex)
            {
                string strMsg = ex.Message;
                throw ex;
            }
        }

        public static List<ScriptArgument> getOutputParameters(string strResourceId)
        {
            try
            {
                return XmlScriptRepository.OutputParameters(strResourceId);
            }
            catch (Exception ex)
            {
                string strMsg = ex.Message;
                throw ex;
            }
        }

        public static string getDescription(string strResourceId)
        {
            try
            {
                return XmlScriptRepository.Description(strResourceId);
            }
            catch (Exception ex)
            {
                string strMsg = ex.Message;
                throw ex;
            }
        }

        public static string getID(string strResourceId)
        {
            try
            {
                return XmlScriptRepository.ID(strResourceId);
            }
            catch (Exception ex)
            {
                string strMsg = ex.Message;
                throw ex;
            }
        }

        /// <summary>
        /// Looks up by script name, not resource id, and returns the repository's attribute list.
        /// </summary>
        public static List<XAttribute> getScriptAttributes(string strScriptName)
        {
            try
            {
                return XmlScriptRepository.ScriptAttributes(strScriptName);
            }
            catch (Exception ex)
            {
                string strMsg = ex.Message;
                throw ex;
            }
        }


    }
}
