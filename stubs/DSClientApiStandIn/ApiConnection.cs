// Stand-in for the DS-Client backup API: a logged-on connection to the DS-Client.
using System;
using System.Collections.Generic;
using System.Xml;

namespace AsigraDSClientApi
{
    public class ApiConnection
    {
        private readonly XmlDocument data;
        private bool loggedOut;

        internal ApiConnection(XmlDocument data)
        {
            this.data = data;
        }

        /// <summary>
        /// The backup sets of the DS-Client, in the order of its data file.
        /// </summary>
        public BackupSet[] backup_sets()
        {
            if (loggedOut)
            {
                throw new InvalidOperationException("The connection is logged out.");
            }
            List<BackupSet> sets = new List<BackupSet>();
            foreach (XmlElement element in data.DocumentElement.SelectNodes("BackupSet"))
            {
                sets.Add(new BackupSet(element));
            }
            return sets.ToArray();
        }

        public void logout()
        {
            loggedOut = true;
        }
    }
}
