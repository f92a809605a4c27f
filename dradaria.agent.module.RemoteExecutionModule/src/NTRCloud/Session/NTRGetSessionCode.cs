/*
 * Resolves a session code for the agent. GetSessionCode first looks for a SessionCode element in
 * NTRConfig.xml under the agent config folder and returns its trimmed text when that text is
 * non-empty. Otherwise it calls POST, logs whatever POST returned, passes that response to GET and
 * returns GET's result. The logger passed to the constructor is used both when reading the config
 * and on the cloud path.
 */
using System;
using System.Linq;
using System.Xml;
using System.Net;
using dradaria.agent.framework;
using dradaria.agent.framework.util;

namespace dradaria.agent.module.RemoteExecutionModule.NTRCloud.Session
{
    public class NTRGetSessionCode
    {
        private AgentLog logger;
        private NetworkCredential ntrCredentials;

        public NTRGetSessionCode(AgentLog logger)
        {
            ntrCredentials = new NetworkCredential("session-user@vendor.example", "<PASSWORD>");
            this.logger = logger;
        }

        /// <summary>
        /// A null or empty value from the config read sends control to the cloud path. That happens
        /// when the file is missing, the element is absent, the read throws or the text is blank.
        /// Any non-empty value returns at once.
        /// </summary>
        public string GetSessionCode()
        {
            //First read the Session Code from the configurations
            string sessionCode = ReadSessionCodeFromConfig();

            //If the Session Code is not empty then return it
            if (!String.IsNullOrEmpty(sessionCode)) {
                return sessionCode;
            }

            //If the session code is empty then go to the cloud
            string sessionResponse = POST();
            logger.InfoFormat("\nResponse received was {0}", sessionResponse);

            sessionCode = GET(sessionResponse);
            return sessionCode;
        }

        private string ReadSessionCodeFromConfig()
        {
            try
            {
                //Read the NTRCloud config
                string configFilePath = Utility.GetConfigFolder() + "\\NTRConfig.xml";
                string progressOutputPath = @"//NTRConfig/SessionCode";


                XmlDocument xmlDoc = new XmlDocument();
                // A null XmlResolver stops Load from resolving external DTDs or entities
                // referenced by the config file.
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(configFilePath);
                XmlNodeList xmlNodeList = xmlDoc.SelectNodes(progressOutputPath);
                if (xmlNodeList.Count > 0)
                {
                    // The loop returns on its first pass, so only the first SessionCode node
                    // counts. For example, elements "A" and " B " yield "A".
                    foreach (XmlNode xnode in xmlNodeList)
                    {
                        // Trimming turns whitespace-only text into an empty string, which
                        // GetSessionCode treats as no configured code.
                        String output = xnode.InnerText.Trim();
                        return output;
                    }
                }
                else
                {
                    return String.Empty;
                }
                
            }
            catch (Exception error)
            {
                // Load or XPath failures are logged with their message only and swallowed. The
                // empty return makes the caller fall back to the cloud path.
                if (logger.IsErrorEnabled) logger.ErrorFormat(@" *** Failed to get the PID. Error: {0}", error.Message);
                return String.Empty;
            }
            return String.Empty;
        }

        private string POST()
        {
            return String.Empty;
        }

        private string GET(string url)
        {

            return String.Empty;
        }

    }
}
