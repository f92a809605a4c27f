/*
 * Holds one patch's status record on top of the inherited Metadata: a timestamp, an approval
 * string, the current state and any error text. Each one is exposed as a named XML element for
 * XmlSerializer.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace dradaria.agent.framework.PatchManagement.Objects
{
    /// <summary>
    /// metric for windows update
    /// </summary>
    [Serializable]
    public class Metric : Metadata
    {
        /// <summary>
        /// time for the currentState
        /// </summary>
        private System.DateTime _dateTime;

        /// <summary>
        /// approval state for the patch: Accepted, Declined
        /// </summary>
        private string _approval;

        /// <summary>
        /// error occured while the patch currentState is Failed
        /// </summary>
        private string _error;
        /// <summary>
        /// Starts as None, the enum's first value, until it is set.
        /// </summary>
        private Metric.State _currentState;

        public enum State
        {
            None,
            Now,
            OnSchedule,
            Complete,
            Deployed,
            Failed
        }

        public Metric()
        {
        }

        public Metric(string guid) : base(guid)
        {            
        }

        public Metric(Metadata data) : base(data)
        {            
        }

        /// <summary>
        /// Uses the inherited _title and _guid fields, so the text shows whatever the base class
        /// holds.
        /// </summary>
        public override string ToString()
        {
            return "Title[" + this._title + "] Guid[" + this._guid + "] Approval[" + this._approval + "] CurrentState[" + this._currentState + "]";
        }

        /// <summary>
        /// Passing typeof(System.DateTime) here is needed because the property is also named
        /// DateTime.
        /// </summary>
        [XmlElement("DateTime", typeof(System.DateTime))]
        public System.DateTime DateTime
        {
            get { return this._dateTime; }
            set { this._dateTime = value; }
        }

        [XmlElement("Approval")]
        public string Approval
        {
            get { return this._approval; }
            set { this._approval = value; }
        }

        [XmlElement("CurrentState")]
        public State CurrentState
        {
            get { return this._currentState; }
            set { this._currentState = value; }
        }

        [XmlElement("Error")]
        public string Error
        {
            get { return _error; }
            set { this._error = value; }
        }
    }
}
