using System;
using System.Diagnostics;

namespace Obrotro.Cds.CdsUtilities.EventLogManagement
{
    /// <summary>
    /// Implementation of the supress repeated messages behaviour that only targets repeated
    /// messages of Information level.
    /// </summary>
    public class SuppressRepeatedInfoMessages : SuppressRepeatedMessage
    {
        /// <summary>
        /// Default constructor that will create a repeated message suppression behaviour that
        /// analyzes the event ID and its arguments to determine whether or not to filter the event.
        /// </summary>
        public SuppressRepeatedInfoMessages()
            : base()
        { }

        /// <summary>
        /// Creates a new message suppression behaviour which suppresses the message if it is the same as
        /// the previous message based on both the event Id and the message arguments
        /// </summary>
        /// <param name="criteria">Criteria to use for identifying repeated messages</param>
        public SuppressRepeatedInfoMessages(EventComparisonCriteria criteria)
            : base(criteria)
        {}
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
        public override bool ShouldLogDetectedEvent(IEventLogManager manager, string eventGroupId, EventDetails detectedEvent)
        {
            if (detectedEvent == null)
            {
                throw new ArgumentNullException("detectedEvent");
            }

            // Events that are not Information bypass the base class entirely. They neither update
            // the remembered event nor reset the notice flag.
            bool shouldLog = true;
            // only apply to information messages - otherwise just let the message be logged.
            if (detectedEvent.Type == EventLogEntryType.Information)
            {
                // The base class throws on a null manager. That check is reached only for
                // Information events.
                shouldLog = base.ShouldLogDetectedEvent(manager, eventGroupId, detectedEvent);
            }

            return shouldLog;
        }


        #endregion
    }
}
