using System;
using System.Text;
using System.Resources;
using System.Reflection;
using System.Text.RegularExpressions;
namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Module		: Agent framework/util 
    /// Class		: NLocalMsg
    /// Description	: This class provide the exception formatting to update the Protocol version dynamically.
    /// </summary>
    public class NLocalMsg
    {
        /// <summary>
        /// Loads framework.dll from the application's base directory once per AppDomain, when the
        /// type is first used. If the file is missing, every member of this class fails with a type
        /// initialization error.
        /// </summary>
        private static ResourceManager rm = new ResourceManager("dradaria.agent.framework.Nframework", Assembly.LoadFrom(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"framework.dll")));

        public const string Delimiter = "|||||";
        public const string dollarDelimiter = "$$$$$";

        #region Get_Exception_String
        /// <summary>
        /// This Function will form a delimited string
        /// </summary>
        /// <param name="strExce"></param>
        /// <param name="iDelimiter"></param>
        /// <returns></returns>
        public static string Get_Exception_String(string strExce, int iDelimiter)
        {
            StringBuilder sSTr = new StringBuilder();
            try
            {
                sSTr.Append(Delimiter).Append(strExce).Append(Delimiter);
                return sSTr.ToString();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// The incoming string may contain multiple exception messages. This Function 
        /// will split the incoming strings into an array and calls the
        /// Get_Exception_String(string[] strExce).
        /// </summary>
        /// <param name="strExce"></param>
        /// <returns></returns>
        public static string Get_MultilineException_String(string strExce)
        {
            // Regex.Split treats the newline as a pattern. On Windows, "\r\n" has no regex special
            // characters, so this works like a plain string split.
            string[] strArry = Regex.Split(strExce, Environment.NewLine);
            return Get_Exception_String(strArry);
        }
        /// <summary>
        /// Calls the overloaded Get_Exception_String Function with the 
        /// incoming paramter with the default value 3 as second parameter.
        /// </summary>
        /// <param name="strExce"></param>
        /// <returns></returns>
        public static string Get_Exception_String(string strExce)
        {
            // localized messages should have 3 '|||||' delimiter in it.
            return Get_Exception_String(strExce, 3);
        }
        /// <summary>
        /// It may contain an array of localized messages that needs to be delimited.
        /// </summary>
        /// <param name="strExce"></param>
        /// <returns></returns>
        public static string Get_Exception_String(params string[] strExce)
        {
            StringBuilder sSTr = new StringBuilder();
            try
            {
                sSTr.Append(Delimiter);
                foreach (string exce in strExce)
                {
                    sSTr.Append(exce);
                    sSTr.Append(Delimiter);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

            return sSTr.ToString();
        }
        #endregion

        /// <summary>
        /// To get the equivalent value for the mapped Exception message. 
        /// If no record is found it returns the passed string as is.
        /// <param name="strMsg"></param>
        /// <returns></returns>
        /// </summary>
        public static string Get_Message_Value(string strMsg)
        {
            // If the key is missing or its resource text is blank, the input is returned
            // untrimmed, so plain text passes through unchanged. A null strMsg throws here.
            string strTmp = "";
            strTmp = rm.GetString(strMsg.Trim());
            if (strTmp == null || strTmp.Trim().Equals(""))
            {
                strTmp = strMsg;
            }

            return strTmp;
        }

        #region Convert_String
        /// <summary>
        /// This function will convert a string delimited by strDelimiter
        /// to a normal string with the content  in the delimiter position
        /// replaced by conentent defined in .resx file
        /// </summary>
        /// <param name="LogMsg"></param>
        /// <returns></returns>
        public static object Convert_String(object LogMsg)
        {
            string ReturnVal = null;
            if (LogMsg == null)
            {
                return ReturnVal;
            }
            try
            {
                string strInput = LogMsg.ToString();
                StringBuilder strOutput = new StringBuilder();
                if (!string.IsNullOrEmpty(strInput))
                {
                    Array strResult = strInput.Split(new string[] { Delimiter }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < strResult.Length; i++)
                    {
                        strOutput.Append(Get_Message_Value((string)strResult.GetValue(i)) + " ");
                    }
                }
                ReturnVal = strOutput.ToString().Trim();

            }
            catch (Exception)
            {
                return ReturnVal;
            }

            return ReturnVal;
        }
        #endregion
    }
}
