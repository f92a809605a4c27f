using System;
using System.Management;

namespace dradaria.agent.framework.wmi.common
{
    /// <summary>
    /// Structure used to hold data type as well as data value.
    /// WMI use .NET type so this also has .NET type.
    /// </summary>
    public struct WMIPropertyData
    {
        /// <summary>
        /// String value.  Because WMI can also return array of data.  So, we need to have
        /// an array of string.
        /// </summary>
        private string[] m_dataArrayValue;
        /// <summary>
        /// Data type code
        /// </summary>
        private AgentDataType m_dataType;

        /// <summary>
        /// String value.  Because WMI can also return array of data.
        /// 
        /// The accessor method returns the first element of the array,
        /// or null if there is no data value.
        /// 
        /// The mutator stores the value as an array of string which has only
        /// one element.
        /// </summary>
        public string DataValue
        {
            // Returns only the first element, so reading a string array through this property
            // drops the other entries; an empty array reads as null.
            get
            {
                if (m_dataArrayValue != null && m_dataArrayValue.Length > 0)
                {
                    return m_dataArrayValue[0];
                }
                return null;
            }
            set
            {
                // Setting null stores a one-element array holding null rather than a null array,
                // so DataArrayValue is then non-null with length 1.
                m_dataArrayValue = new string[] { value };
            }
        }

        /// <summary>
        /// String value.  Because WMI can also return array of data.
        /// </summary>
        public string[] DataArrayValue
        {
            get
            {
                // Returns the stored array itself, so a caller that changes its elements changes
                // this struct's data.
                return m_dataArrayValue;
            }
            set
            {
                m_dataArrayValue = value;
            }
        }

        /// <summary>
        /// Data type
        /// </summary>
        public AgentDataType DataType
        {
            get
            {
                return m_dataType;
            }

            set
            {
                m_dataType = value;
            }
        }
    }

    /// <summary>
    /// This is a helper class which contain useful WMI related functions
    /// </summary>
    public sealed class WMIHelper
    {
        /// <summary>
        /// OSUnknown is 0, so a default or zero-initialised value already means the architecture
        /// could not be found.
        /// </summary>
        public enum OSArchitecture
        {
            OSUnknown = 0,
            OS64bit = 1,
            OS32bit = 2,
        }

        /// <summary>
        /// Get the OS Architecture of local host
        /// </summary>
        /// <returns>Return OSArchitecture</returns>
        public static OSArchitecture GetOSArchitecture()
        {
            // Passing null credentials connects to the local host as the current user.
            return GetOSArchitecture("localhost", null, null);
        }


        /// <summary>
        /// Get the OS Architecture of specified host
        /// </summary>
        /// <param name="host">Windows host name</param>
        /// <param name="userName">User name to connect to host</param>
        /// <param name="password">password</param>
        /// <returns>Return OSArchitecture</returns>
        public static OSArchitecture GetOSArchitecture(string host, string userName, string password)
        {
            OSArchitecture arch = OSArchitecture.OSUnknown;
            // The connection is always disconnected in the finally block, whether the query
            // succeeds, throws or returns nothing.
            WMIConnection wmiConnection = new WMIConnection(host, "root\\cimv2", userName, password);
            WQLCommand wqlCommand = new WQLCommand(wmiConnection);

            // The OSArchitecture property does not exist on older Windows versions, so on those
            // hosts this query raises InvalidQuery and the Caption fallback below runs instead.
            string osArchitectureQOSSUpperWin2KQuery = "select OSArchitecture from win32_OperatingSystem";

            // This is a special case for Windows 2K, NT, and 9x where the OSAchitecture property doesn't exist

            string osupperWin2KOsCaptionQuery = "select Caption from win32_OperatingSystem";

            try
            {

                using (ManagementObjectCollection objOs = wqlCommand.ExecuteWQL(osArchitectureQOSSUpperWin2KQuery))
                {
                    string osArch = null;
                    // An empty or null result leaves arch at OSUnknown.
                    if (objOs != null && objOs.Count > 0)
                    {
                        ManagementObject managementObject = null;
                        // Only the first non-null instance is used; a host has a single operating
                        // system instance.
                        foreach (ManagementObject os in objOs)
                        {
                            managementObject = os;
                            if (managementObject != null)
                            {
                                break;
                            }
                        }

                        if (managementObject != null)
                        {
                            osArch = (string)managementObject["OSArchitecture"];
                            if (!string.IsNullOrEmpty(osArch))
                            {
                                // Any value containing "64" counts as 64-bit; every other
                                // non-empty value counts as 32-bit.
                                if (osArch.Contains("64"))
                                {
                                    arch = OSArchitecture.OS64bit;
                                }
                                else
                                {
                                    arch = OSArchitecture.OS32bit;
                                }
                            }
                        }
                    }
                }

            }
            catch (ManagementException e)
            {
                // In Windows 2K, NT and Win9x, we need to one more query this is important for Windows 95/98/ME

                if (e.ErrorCode == ManagementStatus.InvalidQuery)
                {
                    // The fallback reads the Caption and applies the same "64" test, so a caption
                    // without "64" is reported as 32-bit.
                    try
                    {
                        using (ManagementObjectCollection objOsX = wqlCommand.ExecuteWQL(osupperWin2KOsCaptionQuery))
                        {
                            string osArch = null;

                            if (objOsX != null && objOsX.Count > 0)
                            {
                                ManagementObject managementObject = null;
                                foreach (ManagementObject os in objOsX)
                                {
                                    managementObject = os;
                                    if (managementObject != null)
                                    {
                                        break;
                                    }
                                }

                                if (managementObject != null)
                                {
                                    osArch = (string)managementObject["Caption"];

                                    if (!string.IsNullOrEmpty(osArch))
                                    {
                                        if (osArch.Contains("64"))
                                        {
                                            arch = OSArchitecture.OS64bit;
                                        }
                                        else
                                        {
                                            arch = OSArchitecture.OS32bit;
                                        }
                                    }
                                }
                            }
                        }

                    }
                    catch
                    {
                        // A failure in the fallback query also yields OSUnknown rather than
                        // throwing.
                        arch = OSArchitecture.OSUnknown;
                    }
                }
                else
                {
                    // A management error other than InvalidQuery gets no fallback attempt.
                    arch = OSArchitecture.OSUnknown;
                }
            }
            catch
            {
                // Any other exception, including connection failures, is swallowed and reported as
                // OSUnknown.
                arch = OSArchitecture.OSUnknown;
            }
            finally
            {
                wqlCommand = null;
                if (wmiConnection != null)
                {
                    wmiConnection.Disconnect();
                    wmiConnection = null;
                }
            }
            return arch;
        }

        // Helper class can't be instantiated
        private WMIHelper()
        {

        }

        /// <summary>
        /// Use .NET reflection to convert WMI 
        /// property data values to .NET data value.
        /// </summary>
        /// <param name="propertyData">Instance of property data</param>
        /// <returns>Return structure WMIPropertyData</returns>
        public static WMIPropertyData ConvertWMIDataType(PropertyData propertyData)
        {
            // The struct starts with DataType at its default and a null array; every branch below
            // sets both members.
            WMIPropertyData wmiPropertyData = new WMIPropertyData();

            // A missing property maps to the Null type, so callers never have to test for null
            // input themselves.
            if (propertyData == null)
            {
                wmiPropertyData.DataValue = null;
                wmiPropertyData.DataType = AgentDataType.Null;
                return wmiPropertyData;
            }

            if (propertyData.IsArray && propertyData.Type != CimType.String)
            {
                wmiPropertyData.DataValue = null;
                wmiPropertyData.DataType = AgentDataType.NotSupported;
                return wmiPropertyData;
            }

            switch (propertyData.Type)
            {
                // .Net Boolean type
                case CimType.Boolean:
                    wmiPropertyData.DataType = AgentDataType.Boolean;
                    // The unboxing casts below throw if Value is null, for example when the
                    // property has no value on this instance.
                    if ((bool)propertyData.Value)
                    {
                        // Booleans are sent as "1" or "0", not as "True" or "False".
                        wmiPropertyData.DataValue = "1";
                    }
                    else
                    {
                        wmiPropertyData.DataValue = "0";
                    }
                    break;
                    // .Net Char
                case CimType.Char16:
                    // Char16 is reported as Int16, yet the value is converted to the character
                    // itself, not to its numeric code.
                    wmiPropertyData.DataType = AgentDataType.Int16;
                    wmiPropertyData.DataValue = Convert.ToString((char)propertyData.Value);
                    break;
                    // .Net DateTime
                case CimType.DateTime:
                    wmiPropertyData.DataType = AgentDataType.Timestamp;
                    // The date text uses the current culture's format.
                    wmiPropertyData.DataValue = Convert.ToString(ManagementDateTimeConverter.ToDateTime((string)propertyData.Value));
                    break;
                    // .Net float
                case CimType.Real32:
                    wmiPropertyData.DataType = AgentDataType.Float;
                    // Real32 and Real64 both map to Float; the text uses the current culture's
                    // decimal separator.
                    wmiPropertyData.DataValue = Convert.ToString((float)propertyData.Value);
                    break;
                    // .Net double
                case CimType.Real64:
                    wmiPropertyData.DataType = AgentDataType.Float;
                    wmiPropertyData.DataValue = Convert.ToString((double)propertyData.Value);
                    break;
                    // Int16
                case CimType.SInt16:
                    wmiPropertyData.DataType = AgentDataType.Int16;
                    wmiPropertyData.DataValue = Convert.ToString((Int16)propertyData.Value);
                    break;
                    // Int32
                case CimType.SInt32:
                    wmiPropertyData.DataType = AgentDataType.Int32;
                    wmiPropertyData.DataValue = Convert.ToString((Int32)propertyData.Value);
                    break;
                    // Int64
                case CimType.SInt64:
                    wmiPropertyData.DataType = AgentDataType.Int64;
                    wmiPropertyData.DataValue = Convert.ToString((Int64)propertyData.Value);
                    break;
                    // Int8
                case CimType.SInt8:
                    wmiPropertyData.DataType = AgentDataType.Int8;
                    wmiPropertyData.DataValue = Convert.ToString((sbyte)propertyData.Value);
                    break;
                    // .Net string
                case CimType.String:
                    // An array-valued string property arrives as string[], which is kept whole
                    // with its entries untrimmed.
                    if (propertyData.Value is String[])
                    {
                        wmiPropertyData.DataType = AgentDataType.StringArray;
                        // The array is not copied, so it shares storage with the value taken from
                        // the WMI property.
                        wmiPropertyData.DataArrayValue = (String[])propertyData.Value;
                    }
                    else
                    {
                        wmiPropertyData.DataType = AgentDataType.String;
                        // Single strings are trimmed here and trimmed again below; both trims give
                        // the same result.
                        wmiPropertyData.DataValue = propertyData.Value == null ? null : ((string)propertyData.Value).Trim();
                    }
                    break;
                    // Uint16
                case CimType.UInt16:
                    wmiPropertyData.DataType = AgentDataType.Uint16;
                    wmiPropertyData.DataValue = Convert.ToString((UInt16)propertyData.Value);
                    break;
                    // Uint32
                case CimType.UInt32:
                    wmiPropertyData.DataType = AgentDataType.Uint32;
                    wmiPropertyData.DataValue = Convert.ToString((UInt32)propertyData.Value);
                    break;
                    // Uint64
                case CimType.UInt64:
                    wmiPropertyData.DataType = AgentDataType.Uint64;
                    wmiPropertyData.DataValue = Convert.ToString((UInt64)propertyData.Value);
                    break;
                    // Uint8
                case CimType.UInt8:
                    wmiPropertyData.DataType = AgentDataType.Uint8;
                    wmiPropertyData.DataValue = Convert.ToString((byte)propertyData.Value);
                    break;
                    // None, This case is coded as it will cause null at Agent
                case CimType.None:
                    wmiPropertyData.DataType = AgentDataType.Null;
                    wmiPropertyData.DataValue = null;
                    break;
                // Other CIM types, such as references, objects and other array types, are reported
                // as NotSupported with a null value.
                default:
                    // Not supported
                    wmiPropertyData.DataType = AgentDataType.NotSupported;
                    wmiPropertyData.DataValue = null;
                    break;
            }

            // Array values are skipped because trimming DataValue would replace the whole array
            // with its trimmed first element.
            if (wmiPropertyData.DataValue != null &&
                wmiPropertyData.DataType != AgentDataType.StringArray)
            {
                wmiPropertyData.DataValue = wmiPropertyData.DataValue.Trim();
            }

            return wmiPropertyData;
        }

        /// <summary>
        /// Get OS name
        /// </summary>
        /// <param name="host">Windows host name</param>
        /// <param name="userName">User name to connect to host</param>
        /// <param name="password">password</param>
        /// <returns>Name of OS, or "Unknown" if the query fails</returns>
        public static string GetOSName(string host, string userName, string password)
        {
            // If the query succeeds but returns no instance, this stays null; "Unknown" is
            // returned only when an exception is thrown.
            string osName = null;
            WMIConnection wmiConnection = new WMIConnection(host, "root\\cimv2", userName, password);
            WQLCommand wqlCommand = new WQLCommand(wmiConnection);

            string qOSSQuery = "select Name from win32_OperatingSystem";

            try
            {
                using (ManagementObjectCollection objOs = wqlCommand.ExecuteWQL(qOSSQuery))
                {
                    if (objOs != null && objOs.Count > 0)
                    {
                        ManagementObject managementObject = null;
                        foreach (ManagementObject os in objOs)
                        {
                            managementObject = os;
                            if (managementObject != null)
                            {
                                break;
                            }
                        }

                        if (managementObject != null)
                        {
                            // The Name value may contain more than the product name, so callers
                            // should not assume it is only the caption.
                            osName = (string)managementObject["Name"];
                        }
                    }
                }

            }
            catch
            {
                // Every exception, including connection and credential failures, is hidden behind
                // this placeholder text.
                osName = "Unknown";
            }
            finally
            {
                wqlCommand = null;
                if (wmiConnection != null)
                {
                    wmiConnection.Disconnect();
                    wmiConnection = null;
                }
            }
            return osName;
        }

        /// <summary>
        /// Get the OS Name of local host
        /// </summary>
        /// <returns>Name of OS will be returned</returns>
        public static string GetOSName()
        {
            return GetOSName("localhost", null, null);
        }


        /// <summary>
        /// Get the OS SKU of specified host
        /// </summary>
        /// <param name="host">Windows host name</param>
        /// <param name="userName">User name to connect to host</param>
        /// <param name="password">password</param>
        /// <returns>Return SKU number of OS</returns>
        public static int GetOSSKU(string host, string userName, string password)
        {
            // 0 is returned both when the query fails and when no instance is found, so callers
            // cannot tell those two cases apart.
            int osSKU = 0;
            WMIConnection wmiConnection = new WMIConnection(host, "root\\cimv2", userName, password);
            WQLCommand wqlCommand = new WQLCommand(wmiConnection);

            string osSKUQuery = "select OperatingSystemSKU from win32_OperatingSystem";

            try
            {

                using (ManagementObjectCollection objOs = wqlCommand.ExecuteWQL(osSKUQuery))
                {
                    if (objOs != null && objOs.Count > 0)
                    {
                        ManagementObject managementObject = null;
                        foreach (ManagementObject os in objOs)
                        {
                            managementObject = os;
                            if (managementObject != null)
                            {
                                break;
                            }
                        }

                        if (managementObject != null)
                        {
                            // Convert.ToInt32 turns a null property into 0; a value too large for
                            // Int32 throws and is then caught, which also gives 0.
                            osSKU = Convert.ToInt32(managementObject["OperatingSystemSKU"]);
                        }
                    }
                }
            }
            catch
            {
                osSKU = 0;
            }
            finally
            {
                wqlCommand = null;
                if (wmiConnection != null)
                {
                    wmiConnection.Disconnect();
                    wmiConnection = null;
                }
            }
            return osSKU;
        }

        /// <summary>
        /// Get the OS SKU of local host
        /// </summary>
        /// <returns>Return SKU number of OS</returns>
        public static int GetOSSKU()
        {
            return GetOSSKU("localhost", null, null);
        }
    }
}
