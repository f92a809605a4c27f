/*
 * Serializable holder of settings for one antivirus request, made of plain get/set properties over
 * private fields with no checks or derived values. Defaults come from the constructor and field
 * initializers: Type "Unknown", LogLevel 5, JsonString and PolicyName empty, WaitForResponse true
 * and PolicyTimeOut 900000. Every other field starts at null, 0 or false.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace dradaria.agent.AVDefenderUtil
{
    /// <summary>
    /// [Serializable] lets field-based serializers record the private fields by name, so renaming
    /// or retyping a field changes the serialized form that existing data must match.
    /// </summary>
    [Serializable]
    public class AVDefenderRequestWorkItem
    {
        private int policyTimeOut = 900000;
        private bool waitForResponse = true;
        private string policyName = string.Empty;
        /// <summary>
        /// The m_ fields are set here instead of at declaration; the rest rely on their
        /// initializers or on type defaults.
        /// </summary>
        public AVDefenderRequestWorkItem()
        {
            m_logLevel = 5;
            m_type = "Unknown";
            m_jsonString = string.Empty;
        }

        public bool UpdateServerWorkItem
        {
            get { return _updateServerWorkItem; }
            set { _updateServerWorkItem = value; }
        }

        public string PolicyName
        {
            get { return policyName; }
            set { policyName = value; }
        }

        public bool WaitForResponse
        {
            get { return waitForResponse; }
            set { waitForResponse = value; }
        }

        public int LogLevel
        {
            get { return m_logLevel; }
            set { m_logLevel = value; }
        }

        public bool FirstScanForService
        {
            get { return m_firstScanForService; }
            set { m_firstScanForService = value; }
        }

        public string SubmittedEventIDs
        {
            get { return m_submittedEventIDs; }
            set { m_submittedEventIDs = value; }
        }

        public string CommunicationKey
        {
            get { return m_communicationKey; }
            set { m_communicationKey = value; }
        }

        public string Type
        {
            get { return m_type; }
            set { m_type = value; }
        }

        public string JsonString
        {
            get { return m_jsonString; }
            set { m_jsonString = value; }
        }

        public string StringToBeMachedInBitdefenderEvent
        {
            get { return m_stringToBeMachedInBitdefenderEvent; }
            set { m_stringToBeMachedInBitdefenderEvent = value; }
        }

        /// <summary>
        /// StartIndex and RequestedCount default to 0 and are stored as given; nothing checks their
        /// range or ties the two together.
        /// </summary>
        public int RequestedCount
        {
            get { return requestedCount; }
            set { requestedCount = value; }
        }

        public int StartIndex
        {
            get { return startIndex; }
            set { startIndex = value; }
        }

        public int PolicyTimeOut
        {
            get { return policyTimeOut; }
            set { policyTimeOut = value; }
        }

        /// <summary>
        /// Backed by policyAsString, whose name differs from the property; field-based
        /// serialization stores it under the field name.
        /// </summary>
        public string PolicyFullNameFileLocation
        {
            get { return policyAsString; }
            set { policyAsString = value; }
        }

        /// <summary>
        /// Unsigned, so it cannot hold a negative interval.
        /// </summary>
        public uint PolicyRunInterval
        {
            get { return policyRunInterval; }
            set { policyRunInterval = value; }
        }

        private string m_communicationKey;
        private string m_type;
        private string m_jsonString;
        private string m_submittedEventIDs;
        private int m_logLevel;
        private bool m_firstScanForService;
        private string policyAsString;
        private uint policyRunInterval;
        private string m_stringToBeMachedInBitdefenderEvent;
        private bool _updateServerWorkItem;
        private int startIndex;
        private int requestedCount;
    }
}
