using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.IO;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework.AssetDiscovery
{
  public static class CimHelper
    {
        // We will enforce some rules to make sure that the Cim table is called as it should be...
        // - Null strings are called {NULL}
        // - IP Addresses should be called as a dot delimited string
        //    - The host name is stored in the name field
        //    - Must be a DNS resolvable FQDN - if it's not then the FQDN will not be stored
        //    - This is the string form of the primary IP Address as determined by the calling layer - This must always be a valid ip address (because if it's not then the asset discovery will be written under the local IP address of the appliance rather than the remote device) cannot be null)
        private const string NULL_STRING = "{NULL}";


        #region Create AssetData Helper methods
        /// <summary>
        /// Manually create an asset data structure
        /// </summary>
        /// <param name="hostName">Null or empty will default to hostname or primaryIP</param>
        /// <param name="primaryIP">Dot delimited IP address value</param>
        /// <param name="cimData">T_Cim array</param>
        /// <param name="extraDetails">Null will default to null</param>
        /// <param name="fqdn">Null or empty will default the hostname or primaryIP if FQDN cannot be resolved</param>
        /// <returns>AssetData object</returns>
        public static T_AssetData CreateRemoteAssetData(string hostName, string primaryIP, string fqdn, T_CimData[] cimData, T_KeyValuePair[] extraDetails)
        {
            // Parse throws on a null or malformed string, so the remote path never falls back to a
            // local address.
            IPAddress ipAddress = IPAddress.Parse(primaryIP);
            return CreateRemoteAssetData(hostName, ipAddress, fqdn, cimData, extraDetails);
        }

        /// <summary>
        /// Manually create an asset data structure
        /// </summary>
        /// <param name="hostName">Null or empty will default to hostname or primaryIP</param>
        /// <param name="primaryIP">Valid IPAddress</param>
        /// <param name="cimData">T_Cim array</param>
        /// <param name="extraDetails">Null will default to null</param>
        /// <param name="fqdn">Null or empty will default the hostname or primaryIP if FQDN cannot be resolved</param>
        /// <returns>AssetData object</returns>
        public static T_AssetData CreateRemoteAssetData(string hostName, IPAddress primaryIP, string fqdn, T_CimData[] cimData, T_KeyValuePair[] extraDetails)
        {
            // A remote asset must carry the remote device's address. Substituting a local one
            // would file the data under this machine.
            if (primaryIP == null)
            {
                throw new Exception("Invalid IP Address");
            }

            if (IsNullOrEmptyTrim(hostName))
            {
                hostName = GetRemoteHostName(primaryIP);
            }
            else
            {
                hostName = hostName.Trim();
            }

            return CreateAssetData(hostName, primaryIP, fqdn, cimData, extraDetails);
        }

        /// <summary>
        /// Manually create an asset data structure
        /// </summary>
        /// <param name="cimData">T_Cim array</param>
        /// <param name="extraDetails">Null will default to null</param>
        /// <returns>AssetData object</returns>
        public static T_AssetData CreateLocalAssetData(T_CimData[] cimData, T_KeyValuePair[] extraDetails)
        {
            return CreateLocalAssetData((string)null,(IPAddress)null,(string)null,cimData, extraDetails);
        }

        
        /// <summary>
        /// Manually create an asset data structure
        /// </summary>
        /// <param name="hostName">Null or empty will default to hostname or primaryIP</param>
        /// <param name="primaryIP">Must be a dot delimited string rep of IP address - Null/Empty will default to localIP</param>
        /// <param name="cimData">T_Cim array</param>
        /// <param name="extraDetails">Null will default to null</param>
        /// <param name="fqdn">Null or empty will default the hostname or primaryIP if FQDN cannot be resolved</param>
        /// <returns>AssetData object</returns>
        public static T_AssetData CreateLocalAssetData(string hostName, string primaryIP, string fqdn, T_CimData[] cimData, T_KeyValuePair[] extraDetails)
        {
            IPAddress ipAddress;
            // Any string that cannot be parsed, including null, falls through as null and is
            // replaced by the local primary address.
            if (!IPAddress.TryParse(primaryIP, out ipAddress))
            {
                ipAddress = null;
            }

            return CreateLocalAssetData(hostName, ipAddress, fqdn, cimData, extraDetails);
        }

        /// <summary>
        /// Manually create an asset data structure
        /// </summary>
        /// <param name="hostName">Null or empty will default to hostname or primaryIP</param>
        /// <param name="primaryIP">Null will default to localIP</param>
        /// <param name="fqdn">Null or empty will default the hostname or primaryIP if FQDN cannot be resolved</param>
        /// <param name="cimData">T_Cim array</param>
        /// <param name="extraDetails">Null will default to null</param>
        /// <returns>AssetData object</returns>
        public static T_AssetData CreateLocalAssetData(string hostName, IPAddress primaryIP, string fqdn, T_CimData[] cimData, T_KeyValuePair[] extraDetails)
        {
            // A loopback address is replaced as well, so the record holds a routable address
            // whenever one can be found.
            if (primaryIP == null || IPAddress.IsLoopback(primaryIP))
            {
                primaryIP = GetLocalPrimaryIPAddress();
            }

            if (IsNullOrEmptyTrim(hostName))
            {
                hostName = GetLocalHostName();
            }
            else
            {
                hostName = hostName.Trim();
            }

            return CreateAssetData(hostName, primaryIP, fqdn, cimData, extraDetails);
        }

        /// <summary>
        /// The name falls back to the IP string when no host name is available. The fqdn is
        /// resolved when none is given, and may stay null if the lookup fails. cimData and
        /// extraDetails are stored as given, by reference.
        /// </summary>
        private static T_AssetData CreateAssetData(string hostName, IPAddress primaryIP, string fqdn, T_CimData[] cimData, T_KeyValuePair[] extraDetails)
        {
            T_AssetData assetData = new T_AssetData();

            if (IsNullOrEmptyTrim(hostName))
            {
                // The name is never left empty: when there is no host name, the dotted IP string
                // is used instead.
                assetData.name = primaryIP.ToString();
            }
            else
            {
                assetData.name = hostName;
            }

            assetData.primaryIP = primaryIP.ToString();

            if (IsNullOrEmptyTrim(fqdn))
            {
                fqdn = GetFQDN(primaryIP);
            }
            else
            {
                fqdn = fqdn.Trim();
            }

            assetData.fqdn = fqdn;
            assetData.cimData = cimData;
            assetData.extraDetails = extraDetails;
            
            return assetData;
        }
        /// <summary>
        /// This will create a table with field names of columns
        /// This is a alternative way to create a table other than using addCimRecord. Rather make a Array of Dictionary for the data which you want to add
        ///  -- KEY Column is made up of the fields inside keycolumn array
        /// </summary>
        /// <param name="tableName">The name of the table</param>
        /// <param name="columns">Array of names of the field</param>
        /// <param name="keyColumns">Array of names of the key column fields</param>
        /// <param name="dataArray">Array of Dictionaries of Data that are going to be stored inside this table</param>
        /// <returns>T_CimData</returns>
        public static T_CimData MakeTable(string tableName, string[] columns, string[] keyColumns, IEnumerable<Dictionary<string, string>> dataArray)
        {
            // Compute the entire list of fields for this table.
            
            List<string> fieldNames = new List<string>();
            // Key columns come first, then every other column in its given order, with repeated
            // names dropped. Record values follow this order, which may differ from the order of
            // the columns argument.
            fieldNames.AddRange(keyColumns);

            foreach (string columnName in columns)
            {
                if (!fieldNames.Contains(columnName))
                {
                    fieldNames.Add(columnName);
                }
            }

            T_CimData cimData = new T_CimData();
            cimData.cimTableName = tableName;
            cimData.cimFieldNames = fieldNames.ToArray();

            // Compute the index lookup for the KEY COLUMN fields
            List<int> keyColumnIndexes = GetKeyColumnIndexes(cimData.cimFieldNames, keyColumns);

            foreach (Dictionary<string,string> recordValue in dataArray)
            {
                AddCimRecord(cimData,  recordValue, keyColumnIndexes);
            }

            // The table hash is computed once, after all records are added, because the private
            // AddCimRecord does not update it.
            ComputeHash(cimData);

            return cimData;
        }

        public static void AddCimDataTable(List<T_CimData> tCims, string tableName,
                                            string[] columns, string[] keyColumns, Dictionary<string, string> data)
        {
            AddCimDataTable(tCims, tableName, columns, keyColumns, new Dictionary<string, string>[] { data });
        }

        public static void AddCimDataTable(List<T_CimData> tCims, string tableName,
                                            string[] columns, string[] keyColumns, IEnumerable<Dictionary<string, string>> dataArray)
        {
            T_CimData cimData = MakeTable(tableName, columns, keyColumns, dataArray);
            tCims.Add(cimData);
        }
        
        /// <summary>
        /// A record that lacks any key column is dropped without notice. A missing non-key column
        /// is left null. A record whose recordid matches one already in the table is also dropped,
        /// so the first record with a given key wins. Each insert scans every stored record and
        /// copies the array to grow it by one, so building a table costs quadratic time.
        /// </summary>
        private static void AddCimRecord(T_CimData cimData, Dictionary<string,string> recordValues, List<int> keyColumnIndexes)
        {
            bool isValid = true;
            T_CimRecord tCim = new T_CimRecord();
            tCim.cimValueFields = new string[cimData.cimFieldNames.Length];
            
            for (int i = 0; i < cimData.cimFieldNames.Length; i++)
            {
                if (recordValues.ContainsKey(cimData.cimFieldNames[i]))
                {
                    tCim.cimValueFields[i] = (string)recordValues[cimData.cimFieldNames[i]];
                }
                else if (keyColumnIndexes.Contains(i))
                {
                    isValid = false;
                    break;
                }
            }

            if (cimData.cimRecords == null)
            {
                cimData.cimRecords = new T_CimRecord[0];
            }

            if (isValid)
            {
                // Generate the hash for this record so we can figure out if it's a duplicate...
                ComputeHash(tCim, keyColumnIndexes);

                bool isUnique = true;

                foreach (T_CimRecord checkExists in cimData.cimRecords)
                {
                    if (checkExists.recordid.Equals(tCim.recordid, StringComparison.Ordinal))
                    {
                        isUnique = false;
                        break;
                    }
                }

                if (isUnique)
                {
                    T_CimRecord[] newRecords = cimData.cimRecords;
                    Array.Resize(ref newRecords, newRecords.Length + 1);
                    newRecords[newRecords.Length - 1] = tCim;
                    cimData.cimRecords = newRecords;
                }
            }
        }

        /// <summary>
        /// This overload does not compute the new record's hashes and does not check for
        /// duplicates. Give the record its recordid and contentHash first; a record with a null
        /// contentHash adds nothing to the table hash.
        /// </summary>
        public static void AddCimRecord(T_CimData cimData, T_CimRecord newRecord)
        {
            T_CimRecord[] cimRecords = cimData.cimRecords;

            if (cimRecords == null)
            {
                cimRecords = new T_CimRecord[1];
            }
            else
            {
                Array.Resize(ref cimRecords, cimRecords.Length + 1);
            }

            cimRecords[cimRecords.Length - 1] = newRecord;
            cimData.cimRecords = cimRecords;

            ComputeHash(cimData);
        }

        /// <summary>
        /// Removes every record whose recordid matches, not just the first one. cimRecords must be
        /// non-null. An id that matches nothing leaves the records unchanged, but the hash is still
        /// recomputed.
        /// </summary>
        public static void RemoveCimRecord(T_CimData cimData, string recordID)
        {
            List<T_CimRecord> cimRecords = new List<T_CimRecord>();

            foreach (T_CimRecord record in cimData.cimRecords)
            {
                if (!record.recordid.Equals(recordID))
                {
                    cimRecords.Add(record);
                }
            }

            cimData.cimRecords = cimRecords.ToArray();

            ComputeHash(cimData);
        }

        public static T_CimData CreateCimDataTable(T_CimRecord[] cimRecords, string tableName, string[] columnList)
        {
            T_CimData cimData = new T_CimData();
            cimData.cimTableName = tableName;
            cimData.cimFieldNames = columnList;
            cimData.cimRecords = cimRecords;
            ComputeHash(cimData);
            return cimData;
        }
        #endregion

        #region CimData helper functions
        /// <summary>
        /// Shallow copy: the new table gets its own records array, but it shares the field-name
        /// array and the record objects with the source table. Changing a record through either
        /// table shows in both.
        /// </summary>
        public static T_CimData CopyCimData(T_CimData cimData)
        {
            T_CimData newCimData = new T_CimData();
            newCimData.cimTableName = cimData.cimTableName;
            newCimData.cimFieldNames = cimData.cimFieldNames;

            if (cimData.cimRecords != null)
            {
                newCimData.cimRecords = new T_CimRecord[cimData.cimRecords.Length];
                Array.Copy(cimData.cimRecords, newCimData.cimRecords, cimData.cimRecords.Length);
            }

            ComputeHash(newCimData);

            return newCimData;
        }

        /// <summary>
        /// Commas inside names and values become '+' so each cell stays in one CSV column. Any
        /// exception is swallowed, so the caller gets no sign of failure.
        /// </summary>
        public static void WriteToCSV(T_CimData cimData, string filePath)
        {
            try
            {
                TextWriter stream = File.CreateText(filePath);
                StringBuilder sb = new StringBuilder();

                for (int i = 0; i < cimData.cimFieldNames.Length; i++)
                {
                    string fieldName = cimData.cimFieldNames[i].Replace(',', '+'); // In case field contains a "," make sure it display on 1 column
                    sb.Append(fieldName);

                    if (i < cimData.cimFieldNames.Length - 1)
                    {
                        sb.Append(",");
                    }
                }

                stream.WriteLine(sb.ToString());
                sb.Remove(0, sb.Length);

                foreach (T_CimRecord record in cimData.cimRecords)
                {
                    for (int i = 0; i < record.cimValueFields.Length; i++)
                    {
                        string value = SanitizeNULL(record.cimValueFields[i]).Replace(',', '+');
                        sb.Append(value);

                        if (i < record.cimValueFields.Length - 1)
                        {
                            sb.Append(",");
                        }
                    }

                    stream.WriteLine(sb.ToString());
                    sb.Remove(0, sb.Length);
                }

                stream.Flush();
                stream.Close();
            }
            catch { }
        }

        /// <summary>
        /// Equality is by contentHash alone, so two tables with the same hash compare equal even if
        /// their contents differ. Both hashes must be non-null, or the call throws.
        /// </summary>
        public static bool CompareCimData(T_CimData cimData1, T_CimData cimData2)
        {
            return cimData1.contentHash.Equals(cimData2.contentHash, StringComparison.Ordinal);
        }

        /// <summary>
        /// Key columns not found in columns are skipped, so a misspelled key name silently stops
        /// counting toward the record id and toward the missing-key check.
        /// </summary>
        private static List<int> GetKeyColumnIndexes(string[] columns, string[] keyColumns)
        {
            List<int> result = new List<int>();

            for (int i = 0; i < keyColumns.Length; i++)
            {
                string keyColumn = keyColumns[i];

                for (int j = 0; j < columns.Length; j++)
                {
                    if (columns[j].Equals(keyColumn, StringComparison.Ordinal))
                    {
                        result.Add(j);
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The table hash is the sum of HashFunction over each record's contentHash string, plus
        /// the table name's hash. Record order does not count, and records whose contentHash is
        /// null add nothing. Call this again after any change to cimRecords or cimTableName;
        /// otherwise CompareCimData compares stale values.
        /// </summary>
        private static void ComputeHash(T_CimData cimData)
        {
            if (cimData != null)
            {
                //Sum all our hashes and compute one in the end
                int contentHash = 0;

                if (cimData.cimRecords != null)
                {
                    int hash;
                    foreach (T_CimRecord cimRecord in cimData.cimRecords)
                    {
                        if (cimRecord.contentHash != null)
                        {
                            hash = HashFunction(cimRecord.contentHash);

                            contentHash += hash;
                        }
                    }
                }

                if (cimData.cimTableName != null)
                {
                    contentHash += HashFunction(cimData.cimTableName);
                }

                cimData.contentHash = contentHash.ToString("x2");  // hex representation
            }
        }

        /// <summary>
        /// Sets two values on the record. recordid is the sum of the hashes of the non-null
        /// key-column values and identifies the record. contentHash is the sum over all non-null
        /// values and changes when any field changes. Both are plain sums, so the order of the
        /// values does not count: swapping values between two columns gives the same hashes. A null
        /// value adds nothing, so a null field and a missing field hash the same.
        /// </summary>
        private static void ComputeHash(T_CimRecord cimRecord, List<int> keyColumnIndexes)
        {
            if (cimRecord != null)
            {
                // Compute the HASH for the record ID SO we know that it's unique...
                int recordID = 0;

                // Compute hash for the whole record, so that we can check to see if the record has changed
                int hash = 0;

                if (cimRecord.cimValueFields != null)
                {
                    for (int i = 0; i < cimRecord.cimValueFields.Length; i++)
                    {
                        string value = cimRecord.cimValueFields[i];
                        if (value != null)
                        {
                            int fieldHash = HashFunction(value);
                            hash += fieldHash;

                            // Compute record ID from the key columns

                            if (keyColumnIndexes.Contains(i))
                            {
                                recordID += fieldHash;
                            }
                        }
                    }
                }

                // "x2" prints at least two hex digits. A negative sum prints as its 8-digit
                // two's-complement form, and a record with no non-null key values gets the id
                // "00".
                cimRecord.recordid = recordID.ToString("x2");
                cimRecord.contentHash = hash.ToString("x2");
            }
        }


        /// <summary>
        /// Polynomial string hash: each step multiplies by 31 and adds the next character code. For
        /// example "ab" gives 31 * 97 + 98 = 3105. Arithmetic is unchecked int, so long strings
        /// wrap around and can turn negative. The value depends only on the characters, so it stays
        /// the same across processes and runs, unlike string.GetHashCode.
        /// </summary>
        public static int HashFunction(string s)
        {
            int hashValue = 0;
            int strLen = s.Length;

            // Loop through every character in the string.
            for (int i = 0; i < strLen; i++)
            {
                // From the Java implementation:
                // Multiply previous hash value by seed, and add the next 
                // character in the string to generate a new hash value.
                hashValue = (31 * hashValue) + s[i];
            }

            return hashValue;
        }

        private static string ComputeHash(string input)
        {
            return input.GetHashCode().ToString("X2"); // returns hex so that it's a little more compact
        }

        public static string FindDataValue(Dictionary<string,string> theCimData, string strKey)
        {
            if (theCimData.ContainsKey(strKey))
            {
                return theCimData[strKey];
            }
            return null;
        }

        /// <summary>
        /// Adds a key-value pair to the Dictionary. If the key exists, it will simply update the value instead of throwing an exception.
        /// </summary>
        /// <param name="theData">Dictionary that the key-value will be added into</param>
        /// <param name="strKey">name of the key</param>
        /// <param name="strValue">value belonging to the key</param>
        public static void AddDataValue(Dictionary<string,string> theData, string strKey, string strValue)
        {
            if (theData.ContainsKey(strKey))
            {
                theData[strKey] = strValue;
            }
            else
            {
                theData.Add(strKey, strValue);
            }
        }
        #endregion

        #region Output
        /// <summary>
        /// Outputs the contents of the asset data as a series of lines, the output is formatted using tabs (use a monospaced font in a RichText box to see the scheme properly)
        /// </summary>
        /// <param name="assetData">Asset data structure to output</param>
        /// <returns>string array containing lines of text that represent the contents of assetData</returns>
        public static string[] OutputAssetData(T_AssetData assetData)
        {
            List<String> outputList = new List<string>();

            if (assetData == null)
            {
                outputList.Add("AssetData: " + NULL_STRING);
            }
            else
            {
                outputList.Add("AssetData.Name:           " + SanitizeNULL(assetData.name));
                outputList.Add("AssetData.PrimaryIP:      " + SanitizeNULL(assetData.primaryIP));
                outputList.Add("AssetData.FQDN:           " + SanitizeNULL(assetData.fqdn));

                if (assetData.extraDetails == null)
                {
                    outputList.Add("AssetData.ExtraDetails[]: " + NULL_STRING);
                }
                else
                {
                    outputList.Add(string.Format("AssetData.ExtraDetails[]: {0} items",  assetData.extraDetails.Length));
                    foreach (T_KeyValuePair kvp in assetData.extraDetails)
                    {

                        outputList.Add(String.Format("\t{0}={1}", SanitizeNULL(kvp.Key), SanitizeNULL(kvp.Value)));
                    }
                }

                if (assetData.cimData == null)
                {
                    outputList.Add("AssetData.CimData[]:      " + NULL_STRING);
                }
                else
                {
                    outputList.Add(string.Format("AssetData.CimData[]:      {0} items", assetData.cimData.Length));

                    int cimIndex = 0;

                    foreach (T_CimData cimTable in assetData.cimData)
                    {
                        outputList.Add(string.Format("\tCimData[{0}].CimTableName:     {1}", cimIndex, SanitizeNULL(cimTable.cimTableName)));
                        outputList.Add(string.Format("\tCimData[{0}].ContentHash:      {1}", cimIndex, SanitizeNULL(cimTable.contentHash)));
                        outputList.Add(string.Format("\tCimData[{0}].CimFieldNames[]:  {1}", cimIndex, SanitizeNULL(GetFieldNames(cimTable.cimFieldNames))));

                        if (cimTable.cimRecords == null)
                        {
                            outputList.Add(string.Format("\tCimData[{0}].CimRecords[]: {1}", cimIndex, NULL_STRING));
                        }
                        else
                        {
                            outputList.Add(string.Format("\tCimData[{0}].CimRecords[]: {1} items", cimIndex, cimTable.cimRecords.Length));

                            int cimRecordIndex = 0;

                            foreach (T_CimRecord cimRecord in cimTable.cimRecords)
                            {
                                outputList.Add(String.Format("\t\tCimRecords[{0}].Recordid:         {1}", cimRecordIndex, SanitizeNULL(cimRecord.recordid)));
                                outputList.Add(String.Format("\t\tCimRecords[{0}].ContentHash:      {1}", cimRecordIndex, SanitizeNULL(cimRecord.contentHash)));

                                if (cimRecord.cimValueFields == null)
                                {
                                    outputList.Add(String.Format("\t\tCimRecords[{0}].CimValueFields[]: {1}", cimRecordIndex, NULL_STRING));
                                }
                                else
                                {
                                    outputList.Add(String.Format("\t\tCimRecords[{0}].CimValueFields[]: {1} items", cimRecordIndex, cimRecord.cimValueFields.Length));

                                    // Both bounds are checked below, so a mismatch in length
                                    // between field names and values cannot index past either
                                    // array.
                                    int vfMax = Math.Max(cimTable.cimFieldNames.Length, cimRecord.cimValueFields.Length);
                                    for (int l = 0; l < vfMax; l++)
                                    {
                                        String columnName = null;
                                        if (l < cimTable.cimFieldNames.Length)
                                        {
                                            columnName = cimTable.cimFieldNames[l];
                                        }
                                        columnName = SanitizeNULL(columnName);

                                        String columnValue = null;
                                        if (l < cimRecord.cimValueFields.Length)
                                        {
                                            columnValue = SanitizeNULL(cimRecord.cimValueFields[l]);
                                        }
                                        columnValue = SanitizeNULL(columnValue);

                                        outputList.Add(String.Format("\t\t\t{0}={1}", columnName, columnValue));
                                    }
                                }

                                cimRecordIndex++;
                            }
                        }

                        cimIndex++;
                    }
                }
            }

            return outputList.ToArray();
        }

        private static string SanitizeNULL(string input)
        {
            if (input == null)
            {
                input = NULL_STRING;
            }
            return input;
        }

        /// <summary>
        /// Returns null for a null array, so the caller prints {NULL}; an empty array gives an
        /// empty string.
        /// </summary>
        private static string GetFieldNames(string[] fieldNames)
        {
            string result = null;

            if (fieldNames != null)
            {
                result = "";
                foreach (string fieldName in fieldNames)
                {
                    if (result.Length > 0)
                    {
                        result += ", ";
                    }

                    result += fieldName;
                }
            }

            return result;
        }
        #endregion

        #region Network helper methods
        /// <summary>
        /// Picks the first IPv4 address of this host that is not loopback. It falls back to
        /// IPAddress.Loopback if there is none or if resolution throws, so the result is never
        /// null.
        /// </summary>
        public static IPAddress GetLocalPrimaryIPAddress()
        {
            IPAddress result = null;

            try
            {
                IPAddress[] ipList = Dns.GetHostAddresses(Dns.GetHostName());
                
                foreach (IPAddress address in ipList)
                {
                    if (address.AddressFamily.Equals(AddressFamily.InterNetwork) &&
                        !IPAddress.IsLoopback(address))
                    {
                        result = address;
                        break;
                    }
                }
            }
            catch { }

            if (result == null)
            {
                result = IPAddress.Loopback;
            }

            return result;
        }

        /// <summary>
        /// A name is used only if it is non-empty and not an IP literal, and if a forward lookup of
        /// that name returns the same address. Otherwise the result is null, including when either
        /// lookup throws.
        /// </summary>
        private static string GetFQDN(IPAddress address)
        {
            string fqdn = null;

            try
            {
                IPHostEntry hostEntry = Dns.GetHostEntry(address);

                if (hostEntry != null && !IsNullOrEmptyTrim(hostEntry.HostName) &&
                    !IsIPAddress(hostEntry.HostName) && CheckValidHost(address, hostEntry.HostName) )
                {
                    fqdn = hostEntry.HostName.Trim();
                }
            }
            catch { }

            return fqdn;
        }

        //just trying to prevent cases where Dns.GetHostEntry return invalid host entry which is ended with dot notation.
        private static bool CheckValidHost(IPAddress ipAddr, string strHost)
        {
            try
            {
                IPHostEntry dnsHostEntry = Dns.GetHostEntry(strHost);
                foreach (IPAddress myipadr in dnsHostEntry.AddressList)
                {
                    if (ipAddr.Equals(myipadr))
                    {
                        return true;
                    }
                }

                return false;       //strHost cannot be converted into ipAddress
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return false;
            }
        }

        /// <summary>
        /// The name from the verified reverse lookup is cut to its first label. For an address that
        /// belongs to this machine, the local host name is used as a fallback. The result may still
        /// be null, and CreateAssetData then uses the IP string as the name.
        /// </summary>
        private static string GetRemoteHostName(IPAddress address)
        {
            string hostName = GetFQDN(address);
            if (string.IsNullOrEmpty(hostName) && IsLocalIPAddress(address))
            {
                hostName = GetLocalHostName();
            }

            if (!string.IsNullOrEmpty(hostName))
            {
                int firstDot = hostName.IndexOf('.');
                if (firstDot != -1)
                {
                    hostName = hostName.Substring(0, firstDot).Trim();
                }
            }

            return hostName;
        }

        /// <summary>
        /// Returns only the first label of the host name. It returns null if the name is empty, is
        /// an IP literal, or cannot be read.
        /// </summary>
        private static string GetLocalHostName()
        {
            string hostName = null;
            try
            {
                hostName = Dns.GetHostName();
                if (!string.IsNullOrEmpty(hostName) && !IsIPAddress(hostName))
                {
                    int firstDot = hostName.IndexOf('.');
                    if (firstDot != -1)
                    {
                        hostName = hostName.Substring(0, firstDot).Trim();
                    }
                }
                else
                {
                    hostName = null;
                }
            }
            catch { }


            return hostName;
        }

        //Patch for VMWare format UUID string
        public static string reorderVMwareUUID(string uuid)
        {
            string tmp = uuid.Substring(6, 2).ToLower();
            tmp += uuid.Substring(4, 2).ToLower();
            tmp += uuid.Substring(2, 2).ToLower();
            tmp += uuid.Substring(0, 2).ToLower();
            tmp += uuid.Substring(8, 1).ToLower();  // add "-"

            tmp += uuid.Substring(11, 2).ToLower();
            tmp += uuid.Substring(9, 2).ToLower();
            tmp += uuid.Substring(13, 1).ToLower();  // add "-"

            tmp += uuid.Substring(16, 2).ToLower();
            tmp += uuid.Substring(14, 2).ToLower();
            tmp += uuid.Substring(13, 1).ToLower();  // add "-"
            tmp += uuid.Substring(19).ToLower();

            return tmp;
        }

        #endregion

        #region Pointless functions..
        /// <summary>
        /// Whitespace-only strings count as empty, matching the Trim applied before values are
        /// stored.
        /// </summary>
        private static bool IsNullOrEmptyTrim(string input)
        {
            return (input == null || input.Trim().Length == 0);
        }

        private static bool IsIPAddress(string address)
        {
            bool result = false;

            if (!IsNullOrEmptyTrim(address))
            {
                IPAddress ipAddress;
                result = IPAddress.TryParse(address, out ipAddress);
            }

            return result;
        }

        /// <summary>
        /// Any non-IP string that contains a dot counts as an FQDN; the name is not resolved.
        /// </summary>
        private static bool IsFQDN(string hostname)
        {
            bool result = false;

            if (!IsNullOrEmptyTrim(hostname))
            {
                result = !IsIPAddress(hostname) && (hostname.IndexOf('.') != -1);
            }

            return result;
        }

        /// <summary>
        /// Loopback counts as local. Any resolution failure counts as not local.
        /// </summary>
        private static bool IsLocalIPAddress(IPAddress address)
        {
            bool result = false;

            try
            {
                result = IPAddress.IsLoopback(address);
                if (!result)
                {
                    IPHostEntry hostEntry = Dns.GetHostEntry(Dns.GetHostName());
                    foreach (IPAddress localInterface in hostEntry.AddressList)
                    {
                        if (localInterface.Equals(address))
                        {
                            result = true;
                            break;
                        }
                    }
                }
            }
            catch { }

            return result;
        }
        #endregion

        #region TEST
        private class Test
        {
            private static string[] fields = { "ID", "Name", "Age" };
            readonly static string[] keyColumns = { "ID", "Name", "Age" };

            static void Main(string[] args)
            {
                List<Dictionary<String, String>> dataArray = new List<Dictionary<String,String>>();
                List<T_CimData> cims = new List<T_CimData>();

                Dictionary<String, String> data_1 = new Dictionary<string,string>();
                CimHelper.AddDataValue(data_1, "ID", "1");
                CimHelper.AddDataValue(data_1, "Name", "Tester");
                CimHelper.AddDataValue(data_1, "Age", "45");
                dataArray.Add(data_1);

                Dictionary<String, String> data_2 = new Dictionary<string,string>();
                CimHelper.AddDataValue(data_2, "ID", "2");
                CimHelper.AddDataValue(data_2, "Name", "Baker");
                CimHelper.AddDataValue(data_2, "Age", "20");
                dataArray.Add(data_2);

                Dictionary<String, String> data_3 = new Dictionary<string,string>();
                CimHelper.AddDataValue(data_3, "ID", "3");
                CimHelper.AddDataValue(data_3, "Name", "Barnacle");
                CimHelper.AddDataValue(data_3, "Age", "30");
                dataArray.Add(data_3);

                CimHelper.AddCimDataTable(cims, "MyTestTable", fields, keyColumns, dataArray.ToArray());
                T_CimData cim = cims[0];

                Console.WriteLine(cim.contentHash);

                string recordID = "3cfcc09";
                CimHelper.RemoveCimRecord(cim, recordID);

                Console.WriteLine(cim.contentHash);

                T_CimRecord record = cim.cimRecords[0];
                CimHelper.AddCimRecord(cim, record);

                Console.WriteLine(cim.contentHash);

                List<T_CimRecord> list = new List<T_CimRecord>();
                list.AddRange(cim.cimRecords);


                T_CimData copiedTable = CimHelper.CreateCimDataTable(list.ToArray(), cim.cimTableName, cim.cimFieldNames);
                Console.WriteLine(copiedTable.contentHash);

                Console.WriteLine("Done");
                Console.ReadLine();
            }
        }
        #endregion
    }
}
