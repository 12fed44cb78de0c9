using System.Diagnostics;

namespace Obrotro.Cds.CdsUtilities.EventLogManagement
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// A simple data-container class for holding event-specific information, to be passed to both logs and event log handlers.
    /// </summary>
    public class EventDetails
    {
        /// <summary>
        /// Gets the EventId of the event
        /// </summary>
        public NTEventLog.EventId Id
        {
            get { return m_id; }
        }

        /// <summary>
        /// Gets the EventType of the event
        /// </summary>
        public EventLogEntryType Type
        {
            get { return m_type; }
        }

        /// <summary>
        /// Gets the time when the event occured
        /// </summary>
        public DateTime Time
        {
            get { return m_time; }
        }

        /// <summary>
        /// Gets or sets the args passed to the throttling behaviours
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays", Justification="Needs to allow IThrottlingBehavior to modify an event's parameter if needed")]
        public object[] Args
        {
            get
            {
                // The same array is returned, not a copy, so throttling behaviours can change
                // arguments in place and the change is seen by everything holding these details.
                return m_args; 
            }
            set
            {
                m_args = value;
            }
        }

        /// <summary>
        /// Initializes a new instance of the EventDetails class
        /// </summary>
        public EventDetails(NTEventLog.EventId id, EventLogEntryType type, object[] args)
            : this(id, type, args, DateTime.UtcNow)
        {
        }

        /// <summary>
        /// Initializes a new instance of the EventDetails class
        /// </summary>
        internal EventDetails(NTEventLog.EventId id, EventLogEntryType type, object[] args, DateTime timeDetected)
        {
            m_id    = id;
            m_type  = type;
            m_time  = timeDetected;
            m_args  = args;
        }

        /// <summary>
        /// The Id of the Event.
        /// </summary>
        private NTEventLog.EventId m_id;

        /// <summary>
        /// The Event Type
        /// </summary>
        private EventLogEntryType m_type;

        /// <summary>
        /// The time when the event happend.
        /// </summary>
        private DateTime m_time;

        /// <summary>
        /// Collection of the arguments passed to the Throttle
        /// </summary>
        private object[] m_args;        
    }
}
