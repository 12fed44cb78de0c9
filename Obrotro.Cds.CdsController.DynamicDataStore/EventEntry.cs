using System;

namespace Obrotro.Cds.CdsController.DynamicDataStore
{
    /// <summary>
    /// Contains information relevant to the event being fired - who fires, and what arguments it takes.
    /// </summary>
    internal class EventEntry
    {
        #region Private Declarations

        /// <summary>
        ///  callback for registered listeners
        /// </summary>
        DataStoreEventHandler m_eventHandler;

        /// <summary>
        /// arguments for the callback of these events
        /// </summary>
        DataStoreEventArgs m_eventArgs;

        #endregion

        #region Properties

        /// <summary>
        /// The callback associated with a particular event
        /// </summary>
        /// <value>Event Handler serves as the call back for registered listeners.</value>
        public DataStoreEventHandler EventHandler
        {
            // Null until FillInEventHandlers sets it, for entries built with only their arguments.
            get
            {
                return m_eventHandler;
            }

            set
            {
                m_eventHandler = value;
            }
        }

        /// <summary>
        /// Event Args to be applied to call back
        /// </summary>
        /// <value>The arguments to be applied to the event handler callback.</value>
        public DataStoreEventArgs EventArgs
        {
            get
            {
                return m_eventArgs;
            }

            set
            {
                m_eventArgs = value;
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor for an event Entry
        /// </summary>
        /// <param name="eventArgs">The arguments passed to the event callback.</param>
        public EventEntry(DataStoreEventArgs eventArgs)
        {
            // The handler is set later, after matching, so the map of handlers is read only for a
            // short time.
            m_eventArgs = eventArgs;
        }

        /// <summary>
        /// Overloaded Constructor for an event Entry
        /// </summary>
        /// <param name="eventHandler">call back for registered listeners</param>
        /// <param name="eventArgs">The arguments passed to the event callback.</param>
        public EventEntry(DataStoreEventHandler eventHandler, DataStoreEventArgs eventArgs)
        {
            m_eventHandler = eventHandler;
            m_eventArgs = eventArgs;
        }


        #endregion
    }
}
