using System;
using System.Diagnostics.CodeAnalysis;

namespace Obrotro.Cds.CdsUtilities.EventLogManagement
{
    /// <summary>
    /// Message suppression behaviour which suppresses the first N messages of a given time period
    /// but then allows subsequent messages to be logged.  This throttling logic is useful for things
    /// such as verbose information events which you want to suppress inially but then find that they actually
    /// occurr enough of a chance on a regular basis that should be grouped with some other thing and made white gloves
    /// for some time period afterwards.  
    /// You must specify an event count, however the suppression time period is optional in the incase where
    /// you simply want to suppress a fixed number of events at the beginning of a logging periods.
    /// </summary>
    public class SuppressFirstNEvents : IThrottlingBehaviour
    {
        #region Fields
        /// <summary>
        /// Defines the suppression time period from the first time a group has had a message logged 
        /// until the cutoff for suppressing any more messages, note this time period is optional so defaults
        /// to max value so messages just get kept track of
        /// </summary>
        private TimeSpan m_suppressionTimeSpan;
        /// <summary>
        /// The time when then the first event is logged.  Used to know when to supress and when to allow
        /// continued logging.
        /// </summary>
        private Nullable<DateTime> m_firstEventLogTime;
        /// <summary>
        /// The threshold of the number of messages to suppress, once this number has been seen for the
        /// given event group then no futher messages will be suppressed until the suppression time period
        /// expires.
        /// </summary>
        private int m_eventCap;
        /// <summary>
        /// Maintains the count of the number of messages we have suppressed
        /// </summary>
        private int m_suppressedEventCount; 
        #endregion

        #region Constructors
        /// <summary>
        /// Creates a new message suppression behaviour which suppresses the first n number of events reported
        /// until they go over the cap.
        /// </summary>
        /// <param name="n">The number of events to supress</param>
        [SuppressMessage("Microsoft.Naming","CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId="0#n",
            Justification="n makes sense in the context of this class")]
        public SuppressFirstNEvents(int n)
            : this(n, TimeSpan.MaxValue)
        { }

        /// <summary>
        /// Creates a new message suppression behaviour which suppresses the first n number of events reported
        /// until they go over the cap in a suppression window so events which occurr after a given time period
        /// pass the suppression window will always be logged.
        /// </summary>
        /// <param name="n">The number of events to supress</param>
        /// <param name="suppressionTimeSpan">The window of time for suppression</param>
        [SuppressMessage("Microsoft.Naming","CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId="0#n",
            Justification="n makes sense in the context of this class")]
        public SuppressFirstNEvents(int n, TimeSpan suppressionTimeSpan)
        {
            // TimeSpan.MaxValue from the single-argument constructor means the window never
            // elapses, so exactly n events are suppressed.
            this.m_suppressionTimeSpan = suppressionTimeSpan;
            this.m_eventCap = n;
        }
        #endregion

        #region IThrottlingBehaviour Members

        /// <summary>
        /// Allows throttling behaviour to call the EventLogManager to register a timed event log work item.
        /// An example would be a throttling that suppresses message indefinitely might unpress message 5
        /// minutes after calling this method to log a message to say no longer suppressing messages for a
        /// given group.
        /// </summary>
        /// <param name="manager">Windows application event log manager</param>
        /// <param name="eventGroupId">The event group id that this suppression behaviour applies to</param>
        /// <param name="detectedEvent">Details about the current event that has been detected.</param>
        /// <returns>true if the detected event should be logged, false if it shouldn't.</returns>
        public bool ShouldLogDetectedEvent(IEventLogManager manager, string eventGroupId, EventDetails detectedEvent)
        {
            if (detectedEvent == null)
            {
                throw new ArgumentNullException("detectedEvent");
            }
            if (manager == null)
            {
                throw new ArgumentNullException("manager");
            }

            // if we've already exceeded the cap then just log more verbose messages regardless of the supoession window
            if (this.m_suppressedEventCount >= this.m_eventCap)
            {
                return true;
            }
            // With n of zero or less, the check above already returned true, so nothing is ever
            // suppressed.
            if (this.m_firstEventLogTime == null)
            {
                // this is the first time the event was detected; so suppress it.
                this.m_firstEventLogTime = detectedEvent.Time;
                this.m_suppressedEventCount++;
                return false;
            }
            // if the current event time has passed the suppression window
            // then simply start logging the events
            if (((detectedEvent.Time - m_firstEventLogTime.Value) > m_suppressionTimeSpan)
                ||
                    // if we have reached the number of events to suppress for this event group
                    // then from now onwards events will be logged.
                    (m_suppressedEventCount >= m_eventCap))
            {
                return true;
            }
            // Otherwise, we should still repress this event by returning false;
            this.m_suppressedEventCount++;
            return false;
        }

        #endregion
    }
}
