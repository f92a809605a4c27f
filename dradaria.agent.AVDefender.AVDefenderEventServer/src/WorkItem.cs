using System;

namespace dradaria.agent.AVDefender.AVDefenderEventServer
{
    /// <summary>
    /// Plain holder pairing a raw event string with a numeric request type. It has no behaviour of
    /// its own.
    /// </summary>
    public class WorkItem
    {
        private string m_bitDefenderEventRawString;
        /// <summary>
        /// For possible values of this property, see AVDefenderEventServer.Enums.AVDefenderRequestType.
        /// </summary>
        private int m_type;

        public string BitDefenderEventRawString
        {
            get
            {
                return m_bitDefenderEventRawString;
            }
            set
            {
                m_bitDefenderEventRawString = value;
            }
        }

        /// <summary>
        /// For possible values of this property, see AVDefenderEventServer.Enums.AVDefenderRequestType.
        /// </summary>
        public int Type
        {
            get
            {
                return m_type;
            }
            set
            {
                m_type = value;
            }
        }

        public WorkItem()
        {
        }
    }
}
