/*
 * Turns the management engine's numeric status codes into readable text and checks whether a host
 * accepts TCP connections on the engine's HTTP port within a bounded wait. ConvertStatusToString
 * accepts any uint cast to the enum, and IsAMTEnabled returns a flag plus a description meant for
 * logs. The two methods share no state beyond the constants.
 */
using System;
using System.Net.Sockets;

namespace dradaria.agent.framework.amt
{
    /// <summary>
    /// Status codes of the management engine's SOAP services and the check that an engine answers
    /// on a host.
    /// </summary>
    public static class AMTConstants
    {
        /// <summary>
        /// The engine's web services port (plain HTTP).
        /// </summary>
        public const int AMT_HTTP_PORT = 16992;

        /// <summary>
        /// Bounds the wait in IsAMTEnabled so that an unreachable host costs at most three seconds
        /// instead of the operating system's connect timeout.
        /// </summary>
        private const int ConnectTimeoutMilliseconds = 3000;

        /// <summary>
        /// The numbering has gaps (29, 31 to 33, 35 and 0x817 are not listed), so those codes fall
        /// to the unknown branch of ConvertStatusToString.
        /// </summary>
        public enum INTEL_PT_STATUS : uint
        {
            PT_STATUS_SUCCESS = 0,
            PT_STATUS_INTERNAL_ERROR = 1,
            PT_STATUS_NOT_READY = 2,
            PT_STATUS_INVALID_PT_MODE = 3,
            PT_STATUS_INVALID_MESSAGE_LENGTH = 4,
            PT_STATUS_TABLE_FINGERPRINT_NOT_AVAILABLE = 5,
            PT_STATUS_INTEGRITY_CHECK_FAILED = 6,
            PT_STATUS_UNSUPPORTED_ISVS_VERSION = 7,
            PT_STATUS_APPLICATION_NOT_REGISTERED = 8,
            PT_STATUS_INVALID_REGISTRATION_DATA = 9,
            PT_STATUS_APPLICATION_DOES_NOT_EXIST = 10,
            PT_STATUS_NOT_ENOUGH_STORAGE = 11,
            PT_STATUS_INVALID_NAME = 12,
            PT_STATUS_BLOCK_DOES_NOT_EXIST = 13,
            PT_STATUS_INVALID_BYTE_OFFSET = 14,
            PT_STATUS_INVALID_BYTE_COUNT = 15,
            PT_STATUS_NOT_PERMITTED = 16,
            PT_STATUS_NOT_OWNER = 17,
            PT_STATUS_BLOCK_LOCKED_BY_OTHER = 18,
            PT_STATUS_BLOCK_NOT_LOCKED = 19,
            PT_STATUS_INVALID_GROUP_PERMISSIONS = 20,
            PT_STATUS_GROUP_DOES_NOT_EXIST = 21,
            PT_STATUS_INVALID_MEMBER_COUNT = 22,
            PT_STATUS_MAX_LIMIT_REACHED = 23,
            PT_STATUS_INVALID_AUTH_TYPE = 24,
            PT_STATUS_AUTHENTICATION_FAILED = 25,
            PT_STATUS_INVALID_DHCP_MODE = 26,
            PT_STATUS_INVALID_IP_ADDRESS = 27,
            PT_STATUS_INVALID_DOMAIN_NAME = 28,
            PT_STATUS_REQUEST_UNEXPECTED = 30,
            PT_STATUS_INVALID_PROVISIONING_STATE = 34,
            PT_STATUS_INVALID_TIME = 36,
            PT_STATUS_INVALID_INDEX = 37,
            PT_STATUS_INVALID_PARAMETER = 38,
            PT_STATUS_INVALID_NETMASK = 39,
            PT_STATUS_FLASH_WRITE_LIMIT_EXCEEDED = 40,
            /// <summary>
            /// The network and interface codes count up from this base value, 0x801 onwards.
            /// </summary>
            PT_STATUS_NETWORK_IF_ERROR_BASE = 0x800,
            PT_STATUS_UNSUPPORTED_OEM_NUMBER = 0x801,
            PT_STATUS_UNSUPPORTED_BOOT_OPTION = 0x802,
            PT_STATUS_INVALID_COMMAND = 0x803,
            PT_STATUS_INVALID_SPECIAL_COMMAND = 0x804,
            PT_STATUS_INVALID_HANDLE = 0x805,
            PT_STATUS_INVALID_PASSWORD = 0x806,
            PT_STATUS_INVALID_REALM = 0x807,
            PT_STATUS_STORAGE_ACL_ENTRY_IN_USE = 0x808,
            PT_STATUS_DATA_MISSING = 0x809,
            PT_STATUS_DUPLICATE = 0x80A,
            PT_STATUS_EVENTLOG_FROZEN = 0x80B,
            PT_STATUS_PKI_MISSING_KEYS = 0x80C,
            PT_STATUS_PKI_GENERATING_KEYS = 0x80D,
            PT_STATUS_INVALID_KEY = 0x80E,
            PT_STATUS_INVALID_CERT = 0x80F,
            PT_STATUS_CERT_KEY_NOT_MATCH = 0x810,
            PT_STATUS_MAX_KERB_DOMAIN_REACHED = 0x811,
            PT_STATUS_UNSUPPORTED = 0x812,
            PT_STATUS_INVALID_PRIORITY = 0x813,
            PT_STATUS_NOT_FOUND = 0x814,
            PT_STATUS_INVALID_CREDENTIALS = 0x815,
            PT_STATUS_INVALID_PASSPHRASE = 0x816,
            PT_STATUS_NO_ASSOCIATION = 0x818
        }

        /// <summary>
        /// The status name, or its number for a code this list does not hold.
        /// </summary>
        public static string ConvertStatusToString(INTEL_PT_STATUS status)
        {
            // For example, (INTEL_PT_STATUS)0x80A gives "PT_STATUS_DUPLICATE (2058)", while
            // (INTEL_PT_STATUS)29 gives "unknown status 29".
            return Enum.IsDefined(typeof(INTEL_PT_STATUS), status)
                ? string.Format("{0} ({1})", status, (uint)status)
                : string.Format("unknown status {0}", (uint)status);
        }

        /// <summary>
        /// True when the engine's web services answer on the host.
        /// </summary>
        public static bool IsAMTEnabled(string host, out string description)
        {
            try
            {
                // The using block disposes the client, which closes the socket on success, on
                // timeout and on an exception alike.
                using (TcpClient client = new TcpClient())
                {
                    IAsyncResult connect = client.BeginConnect(host, AMT_HTTP_PORT, null, null);
                    // A false WaitOne means the three seconds ran out. A signalled handle with
                    // Connected still false means the attempt finished without a connection, for
                    // example when it was refused.
                    if (!connect.AsyncWaitHandle.WaitOne(ConnectTimeoutMilliseconds) || !client.Connected)
                    {
                        description = string.Format("No management engine answers on {0}:{1}.", host, AMT_HTTP_PORT);
                        return false;
                    }
                    // EndConnect completes the pending operation. If the connect had failed, it
                    // would throw a SocketException, which the catch below turns into false.
                    client.EndConnect(connect);
                }
                // Only the TCP port is tested here; no HTTP or SOAP request is sent to the engine.
                description = string.Format("The management engine answers on {0}:{1}.", host, AMT_HTTP_PORT);
                return true;
            }
            catch (SocketException e)
            {
                // Covers socket errors from BeginConnect or EndConnect, such as a host name that
                // cannot be resolved. Other exception types are not caught and reach the caller.
                description = string.Format("No management engine on {0}:{1}: {2}", host, AMT_HTTP_PORT, e.Message);
                return false;
            }
        }
    }
}
