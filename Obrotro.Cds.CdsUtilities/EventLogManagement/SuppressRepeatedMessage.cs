using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace Obrotro.Cds.CdsUtilities.EventLogManagement
{
    /// <summary>
    /// Implements the throttling behaviour which will suppress an event if it is immediately following
    /// a previous message with identical event id and/or arguments (the default). 
    /// Behaviour is actually configurable to compare against event id, arguments or both.  Additionally,
    /// it is configurable to log a message id when the event is suppressed.
    /// </summary>
    public class SuppressRepeatedMessage : IThrottlingBehaviour
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public SuppressRepeatedMessage()
            : this(EventComparisonCriteria.All)
        { }

        #region Fields
        /// <summary>
        /// Holds the previously detected event, used for remembering between calls to detected events
        /// </summary>
        private EventDetails m_previouslyLoggedEvent;
        /// <summary>
        /// Criteria to use for identifying repeated messages (EventId, EventIdArguments, Both)
        /// </summary>
        private EventComparisonCriteria m_criteria;
        /// <summary>
        /// Optional event ID to log if the previous message is the same
        /// </summary>
        private NTEventLog.EventId? m_suppressEventId;
        /// <summary>
        /// Optional rule to use when applying the suppression event id
        /// </summary>
        private SuppressEventArg m_suppressEventArg;
        /// <summary>
        /// Flag to determine whether the suppresion event has been logged
        /// </summary>
        private bool m_loggedSuppressEvent;
        #endregion

        /// <summary>
        /// Creates a new message suppression behaviour which suppresses the message if it is the same as
        /// the previous message based on both the event Id and the message arguments
        /// </summary>
        /// <param name="criteria">Criteria to use for identifying repeated messages</param>
        [SuppressMessage("Microsoft.Globalization","CA1303:DoNotPassLiteralsAsLocalizedParameters",
            MessageId="System.ArgumentException.#ctor(System.String,System.String)", 
            Justification="This exception should only be raised during development time")]
        public SuppressRepeatedMessage(EventComparisonCriteria criteria)
        {
            // An args-only comparison is rejected, so the event id is always compared. Without
            // that, the id check below would be skipped and events with different ids but equal
            // args would count as repeats.
            if (criteria == EventComparisonCriteria.EventArgs)
            {
                throw new ArgumentException(
                    "Event comparison criteria cannot be just EventArg", "criteria");
            }
            m_criteria = criteria;
        }
        /// <summary>
        /// Creates a new message suppression behaviour which suppresses the message if it is the same as
        /// the previous message based on both the event Id and the message arguments and in addition
        /// log a new different event id when the duplicate message is suppressed.
        /// </summary>
        /// <param name="criteria">Criteria to use for identifying repeated messages</param>
        /// <param name="suppressEventId">Event to emit to NTEventLog when we ignore an event</param>
        /// <param name="suppressEventArg">Rule for determining the arguments of the suppression event which is
        /// logged</param>
        public SuppressRepeatedMessage(EventComparisonCriteria criteria, NTEventLog.EventId suppressEventId, 
            SuppressEventArg suppressEventArg)
            :this(criteria)
        {  
            // Without this constructor, m_suppressEventId stays null and repeats are dropped
            // without any notice.
            m_suppressEventId = suppressEventId;
            m_suppressEventArg = suppressEventArg;
        }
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
        public virtual bool ShouldLogDetectedEvent(IEventLogManager manager, string eventGroupId, EventDetails detectedEvent)
        {
            if (detectedEvent == null)
            {
                throw new ArgumentNullException("detectedEvent");
            }
            if (manager == null)
            {
                throw new ArgumentNullException("manager");
            }

            bool logMessage = false;
            // Only the most recent logged event is remembered, so this compares against the
            // immediately preceding event and not against any earlier history.
            if (m_previouslyLoggedEvent == null)
            {
                // if there is no previously logged event then log the message
                logMessage = true;
            }
            else
            {
                if (((m_criteria & EventComparisonCriteria.EventId) > 0)
                    && (m_previouslyLoggedEvent.Id != detectedEvent.Id))
                {
                    // compare for differences in the event id and allow message through if different
                    logMessage = true;
                }
                else
                {
                    // if we need to compare the arguments, check for any differences and allow message through if discovered
                    if ((m_criteria & EventComparisonCriteria.EventArgs) > 0)
                    {
                        // if there is a difference in the number of arguments, log the message
                        if (m_previouslyLoggedEvent.Args.Length != detectedEvent.Args.Length)
                        {
                            logMessage = true;
                        }
                        else
                        {
                            // otherwise we have to compare each argument in turn and see whether any are different, but only
                            // if we haven't already identified any as different
                            for (int index = 0; index < detectedEvent.Args.Length; index++)
                            {
                                // Comparison uses object Equals, so arguments that are reference
                                // types without value equality compare as different, and the event
                                // is logged.
                                if (!Same(m_previouslyLoggedEvent.Args[index], detectedEvent.Args[index]))
                                {
                                    logMessage = true;
                                    break;
                                }
                            }
                        }
                    }                    
                }
            }

            // As there was no difference, just return the flag to indicate whether we have previously
            // logged the supporession info message.
            if (logMessage)
            {
                // reset the flag for suppression events so that might be logged once for repeated messagess
                m_previouslyLoggedEvent = detectedEvent;
                // The notice flag resets on every fresh event, so each new run of repeats produces
                // at most one suppression notice.
                m_loggedSuppressEvent = false;
            }
            else
            {
                // log the suppress event if not already logged.
                if (!m_loggedSuppressEvent && m_suppressEventId != null)
                {
                    SuppressEventArg argumentSpecifier = m_suppressEventArg;
                    // SameAsSuppressedEvent reuses the first suppressed repeat's arguments. Any
                    // other setting logs the notice with no arguments.
                    if (argumentSpecifier == SuppressEventArg.SameAsSuppressedEvent)
                    {
                        // logged event with same arguments as the event we suppressed
                        manager.LogEvent(
                            EventLogEntryType.Warning,
                            m_suppressEventId.Value,
                            detectedEvent.Args);
                    }
                    else
                    {
                        // logged event without any message arguments
                        manager.LogEvent(
                            EventLogEntryType.Warning,
                            m_suppressEventId.Value,
                            new object[] { });
                    }
                    m_loggedSuppressEvent = true;
                }
            }
            return logMessage;
        }
        #endregion
        #region Utility Methods

        /// <summary>
        /// Compares two objects and returns true if they are the same.  The two still have to be of the same type
        /// to be considered the same in the context of this utility method.
        /// </summary>
        /// <param name="o1">First Object</param>
        /// <param name="o2">Second  objectt</param>
        /// <returns>true if the objects are the same</returns>
        private static bool Same(Object o1, Object o2)
        {
            bool result = false;
            // Two nulls, or the same reference, count as the same. A null on only one side counts
            // as different.
            if (o1 == o2)
            {
                result = true;
            }
            else if (o1 != null && o1.Equals(o2))
            {
                result = true;
            }
            return result;
        }
#endregion
    }
}
