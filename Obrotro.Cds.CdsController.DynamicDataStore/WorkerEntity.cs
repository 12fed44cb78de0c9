using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Obrotro.Cds.CdsController.DynamicDataStore
{
    /// <summary>
    /// Stores all information relevant to a worker inside a Dynamic Data Store
    /// - the worker ID, the list of queries to fire events on.
    /// </summary>
    internal class WorkerEntity : IDataStoreEntity, IDisposable
    {
        /// <summary>
        /// The worker Id that this entity belongs to.
        /// </summary>
        private String m_workerId;
        /// <summary>
        /// The data associated with this worker Id.
        /// </summary>
        private DataTree m_data;
        
        /// <summary>
        /// Lock to protect multi-threaded access to our data fields.
        /// </summary>
        private ReaderWriterLock m_readWriteLock;
        /// <summary>
        /// Whether or not this worker is disposed or not.
        /// </summary>
        private bool m_isDisposed;

        /// <summary>
        /// A Queue (as a C# collection) of EventEntries, each representing a callback to be fired into.
        /// They are kept in the order they need to be fired in most cases (atomicity of info is not always guaranteed between monitors, but
        /// applications should not rely on that.  They should use completion handlers and other mechanisms to read more up-to-date info if 
        /// they need it.
        /// 
        /// Some events might not get fired - especially in data deletion, where we can rid ourselves of a few pending deletes that don't amount to much.
        /// The more persistent events will continue to the next event, because they require multiple nodes to update to correspond to an atomic event, such as adding new monitors.
        /// 
        /// Note that this collection is protected by this object's lock.
        /// </summary>
        private WorkerEventsCollection m_pendingEvents;

        /// <summary>
        /// Flag to signal this entity is being deleted, and is read-only; we can't write to it.
        /// </summary>
        private bool m_isDeleted;

        /// <summary>
        /// A queue of pending events to be processed for this worker, and a flag whether an event processing thread is presently running to
        /// process these events.  
        /// </summary>
        private class WorkerEventsCollection : Queue<EventEntry>
        {
            /// <summary>
            /// True while one thread owns the queue; guarded by the queue's SyncRoot, as are the
            /// queued entries.
            /// </summary>
            public bool m_EventsBeingProcessed;
        }

        /// <summary>
        /// Create a worker entity with a given worker id.
        /// </summary>
        /// <param name="workerId">The worker id for this worker to be created with</param>
        public WorkerEntity(String workerId)
        {
            if (String.IsNullOrEmpty(workerId))
            {
                throw new ArgumentException("WorkerId cannot be null or empty", "workerId");
            }
            
            m_workerId = workerId;
            // The root is given ROOT_KEY so child keys begin without a leading dot.
            m_data = new DataTree(DataTree.ROOT_KEY);
            m_readWriteLock = new ReaderWriterLock();
            m_pendingEvents = new WorkerEventsCollection();
        }

        /// <summary>
        /// Getter for WorkerId, returns the worker id assigned to the worker at the time of creation.
        /// </summary>
        /// <value>The worker Id for this worker entity</value>
        public string WorkerId
        {
            get
            {
                return m_workerId;
            }
            set
            {
                m_workerId = value;
            }
            
        }       

        /// <summary>
        /// Enqueue a set of EventEntries, and register this entity with the event scheduler for
        /// further processing, if needed.
        /// </summary>
        /// <param name="events">The set of events to enqueue into the entity and give to the processing threads</param>
        private void QueueEvents(ICollection<EventEntry> events)
        {
            if (null == events)
                return;
            // Enqueueing and the processing check share one lock, so an event cannot be left
            // unseen between StopProcessingEvents and this check.
            lock (((ICollection)m_pendingEvents).SyncRoot)
            {
                foreach (EventEntry entry in events)
                {
                    // The worker id is set here because the tree that builds the events does not
                    // know which worker it belongs to.
                    entry.EventArgs.WorkerId = m_workerId;
                    m_pendingEvents.Enqueue(entry);
                }
                // The entity is only handed to the event scheduler when no thread already owns its
                // queue, so one thread at most drains it.
                if (!m_pendingEvents.m_EventsBeingProcessed)
                {
                    DataStore.Instance.QueueEntityForEventProcessing(this);
                }
            }
        }

        /// <summary>
        /// Delete the child nodes under the specified key path.
        /// Queue any events that need to be fired as a result on the pending event queue.
        /// A completion event will be scheduled after all other events in that queue - it
        /// handles the actual data deletion.
        /// </summary>
        /// <param name="key">The key within the worker to delete</param>
        /// <param name="eventHandlers">The event handlers registered against this worker, needed to match against keys and generate events.</param>
        public void DeleteData(DataKey key, IDictionary<DataQuery, DataStoreEventHandler> eventHandlers)
        {
            // The tree is not thread-safe, so every change is made under the writer lock.
            m_readWriteLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                if (!m_isDisposed)
                {
                    // Deleted data stays visible to readers until the queued completion event
                    // removes it.
                    ICollection<EventEntry> events = m_data.Delete(key, eventHandlers);
                    QueueEvents(events);

                }

            }
            finally
            {
                m_readWriteLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Takes a list of DataEntries and goes through each one updating the data 
        /// store tree. Once complete, it will queue up a list of events collected 
        /// into a worker queue for event processing.
        /// </summary>
        /// <param name="data">List of DataEntries (past across from the top level) to be updated to the data tree.</param>
        /// <param name="eventHandlers">The event handlers registered against this worker, needed to match against keys and generate events.</param>
        public void UpdateData(IList<DataEntry> data, IDictionary<DataQuery, DataStoreEventHandler> eventHandlers)
        {
            m_readWriteLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                // Changes to a disposed entity are dropped silently, while reads throw
                // WorkerNotFoundException.
                if (!m_isDisposed)
                {
                    ICollection<EventEntry> events = m_data.Update(data, eventHandlers);
                    QueueEvents(events);
                }
            }
            finally
            {
                m_readWriteLock.ReleaseWriterLock();
            }

        }

        /// <summary>
        /// Finds the value of a specific DataKey
        /// </summary>
        /// <param name="key">What the value and structure of a key assigned to the value would look like</param>
        /// <returns>The object associated with the key.</returns>
        public Object GetData(DataKey key)
        {
            m_readWriteLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                // Don't return data on deleted workers.
                if (m_isDisposed)
                {
                    throw new WorkerNotFoundException(m_workerId);
                }
                // Throws KeyNotFoundException when the key is absent.
                return m_data.Get(key);
            }
            finally
            {
                m_readWriteLock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Gets all relevant DataEntries based on a specified query
        /// </summary>
        /// <param name="dataQuery">a data query definition incl filters</param>
        /// <returns>A dictionary of strings (keys) to objects (values) representing data request matches.</returns>  
        public IDictionary<String, Object> QueryData(DataQuery dataQuery)
        {
            m_readWriteLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                // Don't return data on deleted workers.
                if (m_isDisposed)
                {
                    throw new WorkerNotFoundException(m_workerId);
                }
                return m_data.Query(dataQuery);
            }
            finally
            {
                m_readWriteLock.ReleaseReaderLock();
            }            
        }

        /// <summary>
        /// Delete all the child data objects under the given worker.
        /// </summary>
        /// <param name="eventHandlers">The list of event handlers for the worker.</param>
        public void Delete(IDictionary<DataQuery, DataStoreEventHandler> eventHandlers)
        {
            m_readWriteLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                if (!m_isDisposed)
                {
                    // Events for every stored node are queued, followed by the completion event
                    // that clears the tree.
                    ICollection<EventEntry> events = m_data.DeleteAllChildren(eventHandlers);
                    QueueEvents(events);
                }
            }
            finally
            {
                // Signal that we've been deleted. 
                // Don't mark ourselves as disposed so the events can get fired - once all the events are fired, the 
                // data store can look and figure out we need to be destroyed.
                m_isDeleted = true;

                m_readWriteLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Query whether this worker has any pending events to be fired - and if no, that it should be removed.
        /// </summary>
        /// <returns>True if no events are pending and it's time to be removed.</returns>
        public bool IsReadyToBeDisposed()
        {
            bool readyToDispose = false;

            m_readWriteLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                if (m_isDeleted)
                {
                    // Both locks are held: the reader lock for m_isDeleted and the queue lock for
                    // the queue state.
                    lock (((ICollection)m_pendingEvents).SyncRoot)
                    {
                        readyToDispose = false;
                        if (m_pendingEvents.m_EventsBeingProcessed)
                        {
                            // Still being deleted - to be killed later
                            readyToDispose = false;
                        }
                        else if (m_pendingEvents.Count > 0)
                        {
                            // There's an unfinished event - don't kill it.
                            readyToDispose = false;
                        }
                        else
                        {
                            // Ready only once deleted, with an empty queue and no thread
                            // processing it.
                            readyToDispose = true;
                        }
                    }
                }
            }
            finally
            {
                m_readWriteLock.ReleaseReaderLock();
            }

            return readyToDispose;

        }

        /// <summary>
        /// Add a completion event at the end of the processing queue.
        /// </summary>
        /// <param name="handler">The handler to invoke at the end of the queue.</param>
        /// <param name="args">The data store event arguments to apss in.</param>
        public void AppendCompletionEvent(DataStoreEventHandler handler, DataStoreEventArgs args)
        {
            EventEntry[] entries = { new EventEntry(handler, args) };
            // Goes through QueueEvents, so the handler runs after every event already queued for
            // this worker.
            QueueEvents(entries);
        }

        /// <summary>
        /// Get the current set of pending events - note that this does not lock anything, and should only be used in locked scope.
        /// </summary>
        public ICollection<EventEntry> PendingEvents
        {
            get
            {
                // Returns the live queue without a lock; callers must hold the queue lock to
                // enumerate it.
                return (ICollection<EventEntry>)m_pendingEvents;
            }
        }


        /// <summary>
        /// Start processing events - returns true if this thread should iterate through the event list.
        /// Otherwise, returns false.
        /// </summary>
        /// <returns>True if this is the worker for this entity's event queue.</returns>
        public bool StartProcessingEvents()
        {
            lock (((ICollection)m_pendingEvents).SyncRoot)
            {
                if (m_pendingEvents.m_EventsBeingProcessed)
                {
                    return false;
                }
                else
                {
                    // Claiming ownership here is what makes QueueEvents stop scheduling this
                    // entity.
                    m_pendingEvents.m_EventsBeingProcessed = true;
                    return true;
                }
            }
        }

        /// <summary>
        /// Dequeues the next event to be processed, or null if none exist.
        /// Locks the list of pending events to guarantee more than one thread doesn't get the same event.
        /// </summary>
        public EventEntry NextEventToProcess
        {
            get
            {
                lock (((ICollection)m_pendingEvents).SyncRoot)
                {
                    if (m_pendingEvents.Count > 0)
                    {
                        return m_pendingEvents.Dequeue();
                    }
                    return null;
                }
            }
        }

        /// <summary>
        /// Mark the end of processing events for this entity.
        /// </summary>
        public void StopProcessingEvents()
        {
            lock (((ICollection)m_pendingEvents).SyncRoot)
            {
                // Cleared before the count is checked, so events queued during processing are
                // scheduled again here or in QueueEvents.
                m_pendingEvents.m_EventsBeingProcessed = false;
                // If there are pending events, we need to re-prime our event processing thread.  If there are no events to process, the data store will look out for them as well.
                if (m_pendingEvents.Count > 0)
                {
                    DataStore.Instance.QueueEntityForEventProcessing(this);
                }
            }
        }

        /// <summary>
        /// Acquire the readerlock for data store's eventing processing thread to use.
        /// </summary>
        public void AcquireReaderLock()
        {
            m_readWriteLock.AcquireReaderLock(Timeout.Infinite);
        }

        /// <summary>
        /// Acquire the data writer's lock for data store's eventing processing thread to use.
        /// </summary>
        public void AcquireWriterLock()
        {
            m_readWriteLock.AcquireWriterLock(Timeout.Infinite);
        }

        /// <summary>
        /// Release the readerlock for data store's event processing thread.
        /// </summary>
        public void ReleaseReaderLock()
        {
            m_readWriteLock.ReleaseReaderLock();
        }

        /// <summary>
        /// Release the data writer's lock - to be used by the data store's event processing thread.
        /// </summary>
        public void ReleaseWriterLock()
        {
            m_readWriteLock.ReleaseWriterLock();
        }

        /// <summary>
        /// Implementation of IDisposable.Dispose, to dispose data store event entities.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose the data store event structures in this class.
        /// </summary>
        protected virtual void Dispose(bool isDisposing)
        {
            // Dispose only sets the flag; later calls do nothing.
            if (m_isDisposed) return;
            m_isDisposed = true;

            // There are no unmanaged resources to release, currently.
        }
    }
}
