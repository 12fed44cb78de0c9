namespace Obrotro.Cds.CdsUtilities.EventLogManagement
{
    /// <summary>
    /// Message suppression throttling behaviour that ensures no messages for the associated event group get
    /// logged to the windows applications event log.  Depending on the event log implementation though,
    /// logs can still reach other logging subsystems such as cdf logging
    /// </summary>
    public class SuppressAllMessages : IThrottlingBehaviour
    {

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
            // never log an event
            return false;
        }

        #endregion
    }
}
