using System;
using System.Diagnostics;

namespace Obrotro.Cds.CdsUtilities.EventLogManagement
{
        /// <summary>
    /// Implements the throttling behaviour which wil suppress information event messages until a warning 
    /// message for the is detected.  Once a warning or failure is detected, the behaviour of the group is
    /// backto normal.  When the error or warning removed then information messages are suppressed once again.
    /// </summary>
    public class SuppressInfoMessagesUntilProblemsOccurs : IThrottlingBehaviour
    {
        /// <summary>
        /// True if the behaviour has detected a warning or failure event.
        /// </summary>
        private bool m_hadProblemRecord;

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

            bool result = false;

            // Warning and Error events are always logged and arm the behaviour.
            if (detectedEvent.Type == EventLogEntryType.Warning || detectedEvent.Type == EventLogEntryType.Error)
            {
                this.m_hadProblemRecord = true;
                result = true;
            }
            else
            {
                // Only the first Information event after a problem is allowed through. Later ones
                // are suppressed again until the next warning or error.
                if (this.m_hadProblemRecord)
                {
                    result = true;
                }
                
                this.m_hadProblemRecord = false;
            }

            return result;
        }

        #endregion

    }
}
