using System;
using System.Collections.Generic;

namespace Obrotro.Cds.CdsController.DynamicDataStore
{
    /// <summary>
    /// A Data Key is a piece of information that fully describes any node
    /// in the DataTree, based on its hiearchy. 
    /// Example: controller.firstName = Default.
    /// 
    /// This interface will provide the operational requirements for these Worker
    /// Specific nodes within a DataTree object.  Without the object having to be 
    /// concerned about its location in the instance. 
    /// </summary>
    internal interface IDataStoreEntity : IDisposable
    {
        /// <summary>
        /// This method takes a dataKey and eventHandlers and goes through and 
        /// deletes all relevant entries matching the table of eventHandlers.
        /// </summary>
        /// <param name="key">The key to delete from the tree (with all its children).</param>
        /// <param name="eventHandlers">The list of event handlers to check deleted events against.</param>
        void DeleteData(DataKey key, IDictionary<DataQuery, DataStoreEventHandler> eventHandlers);

        /// <summary>
        /// Takes a list of DataEntries and goes through each one updating the data 
        /// store tree. Once complete, it will queue up a list of events collected 
        /// into a worker queue for event processing.
        /// </summary>
        /// <param name="data">What the data store tree will look like once completed.</param>
        /// <param name="eventHandlers">The list of data queries this worker is registered against.</param>
        void UpdateData(IList<DataEntry> data, IDictionary<DataQuery, DataStoreEventHandler> eventHandlers);

        /// <summary>
        /// This method finds the value of a specific DataKey
        /// </summary>
        /// <param name="key">What the value and structure of a key assigned to the value would look like</param>
        /// <returns>Based on the dataKey (from a DataTree) find the value associated with the key </returns>
        Object GetData(DataKey key);

        /// <summary>
        /// This method Gets all relevant DataEntries based on a 
        /// specified query.
        /// </summary>
        /// <param name="dataQuery">a data query definition incl filters</param>
        /// <returns>a System.Collections.Generic.Dictionary<string, object></returns>
        /// <seealso cref="Obrotro.Cds.CdsController.DynamicDataStore.DataKey"/>  
        IDictionary<String, Object> QueryData(DataQuery dataQuery);

        /// <summary>
        /// Delete all child data in this worker, and fire events for match on its children.
        /// </summary>
        /// <param name="eventHandlers">The event handlers to delete against.</param>
        void Delete(IDictionary<DataQuery, DataStoreEventHandler> eventHandlers);

        /// <summary>
        /// Query whether a worker is ready to be disposed - has no pending events and is marked as deleted.
        /// </summary>
        /// <returns>True if this worker should be disposed, false otherwise.</returns>
        bool IsReadyToBeDisposed();

        /// <summary>
        /// Acquire a reader lock on the event processing thread.
        /// </summary>
        void AcquireReaderLock();
        /// <summary>
        /// Acquire a writer lock on the event processing thread.
        /// </summary>
        void AcquireWriterLock();
        /// <summary>
        /// Release a reader lock on the event processing thread.
        /// </summary>
        void ReleaseReaderLock();
        /// <summary>
        /// Release a writer lock on the event processing thread.
        /// </summary>
        void ReleaseWriterLock();

        /// <summary>
        /// The callback to append at the end of a processing queue.
        /// </summary>
        /// <param name="handler">The data store event handler to be appended to the event callback queue.</param>
        /// <param name="args">The worker specific completion event arguments, ready to be sent to the event handler.</param>
        void AppendCompletionEvent(DataStoreEventHandler handler, DataStoreEventArgs args);
        /// <summary>
        /// The collection of pending events - a caller that began the event processing thread via StartProcessingEvents must take a writer lock on the event processing thread before enumerating these.
        /// </summary>
        ICollection<EventEntry> PendingEvents
        {
            // Not locked by the entity; callers hold the needed lock while enumerating.
            get;
        }
        /// <summary>
        /// Enter into a state of being able to process events - if this returns true, the caller can call NextEventToProcess until it returns null.  The caller should read reader lock when enumerating the event queue.
        /// </summary>
        /// <returns>True if the caller is now the data store event processing thread.</returns>
        bool StartProcessingEvents();
        /// <summary>
        /// Get the next event to process as a part of the event processing thread.  This method takes its own lock.
        /// </summary>
        EventEntry NextEventToProcess
        {
            // Each call removes the entry it returns, so each event is handed out only once.
            get;
        }
        /// <summary>
        /// Signal that the event processing thread has finished working on this entity.
        /// </summary>
        void StopProcessingEvents();
    }
}
