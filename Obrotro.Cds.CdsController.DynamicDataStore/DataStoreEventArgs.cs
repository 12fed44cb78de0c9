using System;

namespace Obrotro.Cds.CdsController.DynamicDataStore
{
    /// <summary>
    /// Contains information about a specific worker and what is changed in the dynamic 
    /// data store.
    /// </summary>
    public class DataStoreEventArgs : EventArgs
    {
        #region private Decelerations

        /// <summary>
        /// Set by the worker entity when the event is queued, not when the args are created.
        /// </summary>
        private String m_workerId;
        /// <summary>
        /// Null unless the query asked for a key element index, or this is a completion event for a
        /// delete of all children.
        /// </summary>
        private String m_eventKeyElement;
        private ChangeType m_type;
        /// <summary>
        /// For query events this holds the listener's opaque data; the delete completion event puts
        /// the DataTree in it.
        /// </summary>
        private Object m_opaqueData;

        #endregion
        #region Properties

        /// <summary>
        /// The string worker id
        /// </summary>
        /// <value>The specific worker (key) of the Dynamic Data Store that was modified</value>
        public String WorkerId
        {
            get { return m_workerId; }
            set { m_workerId = value; }
        }

        /// <summary>
        /// Subscopes the event to a worker element, as per the specification. 
        /// </summary>
        /// <remarks>Only valid if the query has been created with an EventKeyElementIndex within the worker key in the data store.</remarks>
        public String EventKeyElement
        {
            get { return m_eventKeyElement; }
            set { m_eventKeyElement = value; }
        }

        /// <summary>
        /// The Change Type parrameter 
        /// </summary>
        /// <value>The type of change. Changes to the workers within the DDS hiearchy or changes to the worker 
        /// data are what we are currently looking at tracking.</value>
        public ChangeType Type
        {
            get { return m_type; }
            set { m_type = value; }
        }

        /// <summary>
        /// This is the user defined object that is opaque to the DDS itself but allows the passing of a
        /// user defined object that helps with event processing
        /// </summary>
        /// <value>The opaque data.</value>
        public Object OpaqueData
        {
            get
            {
                return m_opaqueData;
            }

            set
            {
                m_opaqueData = value;
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// The Dynamic Data Store constructor, for an event arg.
        /// </summary>
        public DataStoreEventArgs()
        {
            // Unknown stays on completion events, which never set a type.
            m_type = ChangeType.Unknown;
        }
        #endregion
    }
}
