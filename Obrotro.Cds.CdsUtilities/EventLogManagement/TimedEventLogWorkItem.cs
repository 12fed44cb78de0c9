using System;

namespace Obrotro.Cds.CdsUtilities.EventLogManagement
{
    /// <summary>
    /// Implements a background execution task for the event log timed work item manager
    /// </summary>
    public class TimedEventLogWorkItem
    {
        /// <summary>
        /// Id of the group of events this timed work item applies to
        /// </summary>
        private string m_key;
        /// <summary>
        /// Execution time of the timed work item which fires 
        /// </summary>
        private DateTime m_fireTime;
        /// <summary>
        /// The method that will be called when the timer expires.
        /// </summary>
        private TimedEventLogWorkItemHandler m_action;

        /// <summary>
        /// Allows a timed event log work item to be constructed
        /// </summary>
        /// <param name="key">Id of the group of events this timed work item applies to</param>
        /// <param name="fireTime">Execution time of the timed work item which fires</param>
        /// <param name="action">Method to invoke when the timer on the work item expires</param>
        public TimedEventLogWorkItem(string key, DateTime fireTime, TimedEventLogWorkItemHandler action)
        {
            // Null is rejected because the key is used as a dictionary key by the work item
            // manager. A null action is not checked here and would fail only when the item fires.
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            m_key = key;
            m_fireTime = fireTime;
            m_action = action;
        }

        #region Properties
        /// <summary>
        /// The key onto the timed work item
        /// </summary>
        internal string Key
        {
            get { return m_key; }
        }
        /// <summary>
        /// Time the work item is due to expire
        /// </summary>
        internal DateTime FireTime
        {
            get { return m_fireTime; }
        }
        /// <summary>
        /// Method to invoke when the timer on the work item expires
        /// </summary>
        internal TimedEventLogWorkItemHandler Action
        {
            get { return m_action; }
        }
#endregion
    }

}
