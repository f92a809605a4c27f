/*
 * Holds process-wide connection settings decoded from a single configuration string. Initialize
 * stores the expected field count and calls setFields. setFields empties every setting,
 * Base64-decodes the string to ASCII, splits it on '|' and fills the properties by position, using
 * one of two layouts chosen by that count. DataproviderWSDL reads the filled values when it
 * contacts the service. Initialize sets Initialized to true after parsing succeeds and to false
 * for an empty string.
 */
using System;
using System.Text;
namespace PolicyExecutor.dataProvider
{
    public class DravoVikConfiguration
    {

        #region Fields

        public static string User { get; set; }

        public static string Password { get; set; }

        public static string LogPath { get; set; }

        public static string Url { get; set; }

        public static string ProxyUrl { get; set; }

        public static string ProxyUser { get; set; }

        public static string ProxyDomain { get; set; }

        public static string ProxyPassword { get; set; }

        public static bool Initialized { get; set; }

        #endregion

        #region Methods

        private const string strEndPoint = "/dms/services/ServerEI";

        private const int DESIGNER_REQUIRED_SIZE = 6;

        private const int DESIGNER_REQUIRED_SIZE_OLD_RMV = 0;

        /// <summary>
        /// Set by Initialize before setFields reads it; it gives both the minimum item count and
        /// the choice of layout.
        /// </summary>
        private static int s_iElementRequiredCnt;

        // THis initializes the Policy Executor 
        public static void Initialize(string strConfig, int elementRequiredCnt)
        {
            // An exception thrown from setFields leaves Initialized as it was, even though clear
            // has already emptied the settings.
            if (!string.IsNullOrEmpty(strConfig))
            {
                s_iElementRequiredCnt = elementRequiredCnt;
                setFields(strConfig);
                
                Initialized = true;
            }
            else
            {
                Initialized = false;
                throw new Exception("N-central configuration string is empty");
            }
        }

        private static void setFields(string strConfig)
        {
            clear();

            if (string.IsNullOrEmpty(strConfig))
            {
                throw new Exception("N-central configuration string is empty");
            }
            
            try
            {
                strConfig = Encoding.ASCII.GetString(Convert.FromBase64String(strConfig));
            }
            catch (Exception)
            {
                
                throw new Exception(" N-central configuration string failed to decode.");
            }
            

            string[] items = strConfig.Split('|');
            // Example: with a required count of 6 and a decoded string of three items, this throws
            // with 3 in the message.
            if (s_iElementRequiredCnt > items.Length)
            {
                throw new Exception("N-central configuration is invalid, does not contain required field count : " + items.Length);
            }

            // With exactly 6 required items, items 0 and 1 are skipped, items 2 to 5 give LogPath,
            // Url, User and Password, and the proxy settings stay empty. Any other count uses
            // items 0 to 2 for Url, User and Password, with optional proxy items after them.
            if ( DESIGNER_REQUIRED_SIZE==s_iElementRequiredCnt)
            {   
                LogPath = items[2];
                // The endpoint path is appended, so an item "host" becomes
                // "host/dms/services/ServerEI".
                Url = items[3] + strEndPoint;
                User = items[4];
                Password = items[5];
            }
            else
            {
                Url = items[0] + strEndPoint;
                User = items[1];
                Password = items[2];

                if (3 < items.Length)
                {
                    ProxyUrl = items[3];
                }
                string[] domainWithUser;
                if (4 < items.Length)
                {
                    if (items[4].Contains("\\"))
                    {
                        domainWithUser = items[4].Split('\\');
                        if (2 == domainWithUser.Length)
                        {
                            ProxyDomain = domainWithUser[0];
                            ProxyUser = domainWithUser[1];
                        }
                        else
                            throw new Exception("N-central configuration contains a proxy user with a domain, an error occurred retreiving the domain");
                    }
                    else
                        ProxyUser = items[4];
                }
                if (5 < items.Length)
                {
                    ProxyPassword = items[5];
                }
            }

        }

       /// <summary>
       /// Resets all eight string settings to empty so no value from an earlier string survives
       /// into the new parse.
       /// </summary>
       private static void clear()
       {
            LogPath = string.Empty;
            Url = string.Empty;
            User = string.Empty;
            Password = string.Empty;
            ProxyUrl = string.Empty;
            ProxyDomain = string.Empty;
            ProxyUser = string.Empty;
            ProxyPassword = string.Empty;
       }

        #endregion
    }
}
