using System;
using System.Collections.Generic;
using Obrotro.Cds.CdsUtilities;
using System.Threading;
using System.Globalization;

namespace Obrotro.Cds.CdsController.DynamicDataStore
{
    /// <summary>
    /// Process-wide store of workers, their data and change listeners. Each worker has its own lock
    /// for its data; m_workerLock guards the live and deleted worker maps and m_workerListenerLock
    /// guards the listeners.
    /// </summary>
    public class DataStore : IDataStore, IDisposable
    {
        private static DataStore m_theDataStore;
        private static int m_numberOfEntityEventThreads = 8;
        
        private IDictionary<string, IDataStoreEntity> m_workers;
        private IDictionary<string, IDataStoreEntity> m_deletedWorkers;
        private IDictionary<DataQuery, DataStoreEventHandler> m_workerEventListeners;

        // Protects the workers and deletedWorkers collection.
        private ReaderWriterLock m_workerLock;

        // Protects the worker event listeners collection.
        private ReaderWriterLock m_workerListenerLock;

        // The list of worker entities that are waiting for event processing
        private Queue<IDataStoreEntity> m_entitiesWaitingForEvents;

        // The threads that actually do the event processing
        private Thread[] m_entityEventThreads;

        // Event raised to terminate event processing
        private ManualResetEvent m_terminateEntityEventThreads;

        // Semaphore used to signal the worker event processing threads there is work to do
        private Semaphore m_entityEventWaiting;

        internal delegate void WorkerEventsEmptyCallback(string workerId);

        // The number of events threads to create
        // May only be set before the data store is created first time
        public static void Init(int noOfEventThreads)
        {
            if (noOfEventThreads <= 0)
            {
                throw new ArgumentOutOfRangeException("noOfEventThreads", "Number of event threads should be positive");
            }
            m_numberOfEntityEventThreads = noOfEventThreads;
        }

        // Returns the DataStore instance.
        public static DataStore Instance
        {
            get
            {
                // Creation is not synchronised, so first access should happen on one thread.
                if (m_theDataStore == null)
                {
                    m_theDataStore = new DataStore(m_numberOfEntityEventThreads);
                }
                return m_theDataStore;
            }
        }

        ///<summary>
        /// Private constructor. The DataStore is a singleton. Do not create instance directly.
        /// </summary>
        private DataStore(int numberOfEventThreads)
        {
            this.m_workers = new Dictionary<string, IDataStoreEntity>();
            this.m_deletedWorkers = new Dictionary<string, IDataStoreEntity>();
            this.m_workerEventListeners = new Dictionary<DataQuery, DataStoreEventHandler>();
            this.m_workerLock = new ReaderWriterLock();
            this.m_workerListenerLock = new ReaderWriterLock();
            this.m_terminateEntityEventThreads = new ManualResetEvent(false);
            // m_entityEventWaiting represents the number of 
            // threads waiting for entities to come along.
            // If m_entityEventWaiting.CurrentCount == 0, there are no
            // threads waiting for events to process and there are more 
            // entities waiting which really should be handled !
            this.m_entityEventWaiting = new Semaphore(0, numberOfEventThreads);
            this.m_entityEventThreads = new Thread[numberOfEventThreads];
            this.m_entitiesWaitingForEvents = new Queue<IDataStoreEntity>();
            for (int i = 0; i < m_entityEventThreads.Length; i++)
            {
                m_entityEventThreads[i] = new Thread(this.EntityThreadProc);
                m_entityEventThreads[i].Name = string.Format(CultureInfo.InvariantCulture, "DS Event thread {0}", i);
                m_entityEventThreads[i].Start();
            }
        }

        /*
         * The general approach here is:
         * 
         * 1. If there are no DS Entities with events waiting to be processed, the Entity Event threads
         * wait for the semaphore m_entityEventWaiting to be signalled, or the thread termination event to be raised.
         * 2. When the DS Entity event queue goes from empty to non-empty (HandleEventQueueEmpty), 
         * the DS Entity calls up to the data store (QueueEntityForEventProcessing) 
         * to signal it has some events. The data store pushes the DS Entity
         * onto the queue of entities requiring processing, and signals the semaphore m_entityEventWaiting().
         * 3. When the m_entitySemaphore() is signalled. One Entity Event thread wakes up, dequeues the next
         * DS Entity, and calls on the DS Entity to process events (StartProcessingEvents/NextEventToProcess/StopProcessingEvents).
         * As new events arrive, the event handler will fire (HandleEventQueueEmpty) to re-add the DS Entity
         * into the event processing queue.
         * When the event queue supporting the DS Entity is empty, the DS Entity does no more work - until more events
         * are queued.
         *
         */
        private void EntityThreadProc()
        {
            // Wait for either an entity event to process, or one of the terminate events
            WaitHandle[] threadWaitEvents = { this.m_entityEventWaiting, m_terminateEntityEventThreads };
            while (true)
            {
                int signalledIndex;
                IDataStoreEntity entityToProcess;

                bool mustNap = false;
                // The queue is checked before waiting, so a thread finishing one entity goes
                // straight to the next without needing a semaphore signal.
                lock (((System.Collections.ICollection)m_entitiesWaitingForEvents).SyncRoot)
                {
                    if (m_entitiesWaitingForEvents.Count <= 0)
                        mustNap = true;
                }

                if (mustNap)
                {
                    Log.TraceMsg("EntityThreadProc: thread '{0}' sleeping...",
                        Thread.CurrentThread.Name
                    );

                    signalledIndex = WaitHandle.WaitAny(threadWaitEvents);

                    Log.TraceMsg("EntityThreadProc: thread '{0}' woken, result {1}",
                        Thread.CurrentThread.Name, 
                        signalledIndex
                    );

                    // A value of 1 means our event was signaled. 
                    // It's been signaled the thread should end, terminate event
                    if (signalledIndex == 1)
                    {
                        return;
                    }
                }

                lock (((System.Collections.ICollection)m_entitiesWaitingForEvents).SyncRoot)
                {
                    if (m_entitiesWaitingForEvents.Count <= 0)
                        // go to sleep. We had to check this here again since the count could
                        // have changed while the thread was waking up
                        continue;

                    entityToProcess = m_entitiesWaitingForEvents.Dequeue();

                    Log.TraceMsg("EntityThreadProc: queue length is now {0}",
                        m_entitiesWaitingForEvents.Count
                    );
                }

                // A false result means this entity is not started here, and it is skipped without
                // draining its events.
                if (entityToProcess.StartProcessingEvents())
                {
                    Log.TraceMsg("EntityThreadProc: thread '{0}' processing events for worker {1}",
                        Thread.CurrentThread.Name,
                        ((WorkerEntity)entityToProcess).WorkerId
                    );
                    EventEntry evt;
                    do
                    {
                        evt = entityToProcess.NextEventToProcess;

                        // This may happen if we get a last-chance event 
                        // from HandleEventQueueEmpty().
                        if (evt != null)
                        {
                            try
                            {
                                evt.EventHandler(evt.EventArgs);
                            }
                            catch (Exception ex)
                            {
                                // Checked exceptions not allowed in C#. Catch every exception.
                                Log.TraceErr("DataStore: event handler for {0} on worker {1} threw exception : {2}",
                                    evt.EventArgs.Type,
                                    evt.EventArgs.WorkerId,
                                    ex
                                );
                            }
                        }
                    }
                    while (evt != null);

                    entityToProcess.StopProcessingEvents();
                    // Disposal happens only after the events are drained, so a removed worker
                    // stays usable until its final completion events have run.
                    if (entityToProcess.IsReadyToBeDisposed())
                        entityToProcess.Dispose();
                }
            }
        }

        /// <summary>
        /// Puts an entity onto the end of the queue of entities waiting to be processed by
        /// the entity event threads. This function is called by an entity when it transitions
        /// from having nothing to do to having some work to do.
        /// </summary>
        /// <param name="theEntity">An entity to be processed by an entity event thread.</param>
        internal void QueueEntityForEventProcessing(IDataStoreEntity theEntity)
        {
            lock (((System.Collections.ICollection)m_entitiesWaitingForEvents).SyncRoot)
            {
                // An entity already waiting is not added twice, so one thread drains it and the
                // events of one worker do not run in parallel.
                if (!m_entitiesWaitingForEvents.Contains(theEntity))
                {
                    m_entitiesWaitingForEvents.Enqueue(theEntity);

                    Log.TraceMsg("QueueEntityForEventProcessing: queue length is now {0}",
                        m_entitiesWaitingForEvents.Count
                    );

                    try
                    {
                        // This signals an entity event thread there is work to do.
                        m_entityEventWaiting.Release(1);
                    }
                    catch (SemaphoreFullException)
                    {
                        // This is the success case. It means no entity event thread
                        // is waiting for work. This operation acts as a total no-op, it does NOT
                        // throw an exception. If a thread was waiting it would successfully Release().
                        // Yes this is an empty catch.
                    }
                }
            }
        }

        /// <summary>
        /// Add worker registration when worker registers with the Controller Service.
        /// </summary>
        public void AddWorkerRegistration(string workerId, IList<DataEntry> workerData, int softRegistrationCount)
        {
            // Create a new worker entity.
            IDataStoreEntity newWorker = new WorkerEntity(workerId);

            // Get the exclusive lock for this worker.
            newWorker.AcquireWriterLock();

            // Get the writer lock for the worker collection.
            this.m_workerLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                // Add the new worker to the worker collection.
                m_workers.Add(workerId, newWorker);
            }
            finally
            {
                m_workerLock.ReleaseWriterLock();
            }

            m_workerListenerLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                // Update worker data. This causes any matching event handlers to be run async.
                newWorker.UpdateData(workerData, this.m_workerEventListeners);
            }
            finally
            {
                // Release exclusive lock for this worker.
                newWorker.ReleaseWriterLock();
                m_workerListenerLock.ReleaseReaderLock();
            }
        }

        private void WorkerRemovalCompletionEvent(DataStoreEventArgs args)
        {
            // m_deletedWorkers contains a mixture of "dead" and "not yet dead" deleted workers"
            // so WorkerNotFoundException must be properly handled.
            string workerIdToRemove = (string)args.OpaqueData;
            this.m_workerLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                if (m_deletedWorkers.ContainsKey(workerIdToRemove))
                    m_deletedWorkers.Remove(workerIdToRemove);
            }
            finally
            {
                m_workerLock.ReleaseWriterLock();
            }

        }
        /// <summary>
        /// Remove worker registration when worker unregisters from the Controller Service.
        /// </summary>
        public void RemoveWorkerRegistration(string workerId)
        {
            this.RemoveWorkerRegistration(workerId, null);
        }

        /// <summary>
        /// Remove worker registration when worker unregisters from the Controller Service.
        /// </summary>
        public void RemoveWorkerRegistration(string workerId, DataStoreEventHandler completionHandler)
        {
            IDataStoreEntity workerToRemove;

            // Get the writer lock for the worker collection.
            this.m_workerLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                // Test if the worker is in our list.
                if (!m_workers.TryGetValue(workerId, out workerToRemove))
                {
                    throw new WorkerNotFoundException(workerId);
                }

                // Remove the worker from the worker collection.
                m_workers.Remove(workerId);

                // Store the deleted worker.
                m_deletedWorkers.Add(workerId, workerToRemove);
            }
            finally
            {
                m_workerLock.ReleaseWriterLock();
            }

            // Get the reader lock for the listener collection.
            m_workerListenerLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                if (workerToRemove != null)
                {
                    // Delete the worker. This causes inline running of any matching event handlers.
                    // This function modifies the entity's internal structure - must acquire exclusive lock
                    // if not already performed. Deletion method ensures all events are cleared and an event
                    // is raised to all event handlers when event deletion has been successful.
                    workerToRemove.Delete(this.m_workerEventListeners);
                    DataStoreEventArgs args = new DataStoreEventArgs();
                    args.OpaqueData = workerId;
                    if (completionHandler != null)
                        workerToRemove.AppendCompletionEvent(completionHandler, args);
                    // When the worker removal is complete, clean it out of the internal structure.
                    workerToRemove.AppendCompletionEvent(this.WorkerRemovalCompletionEvent, args);
                }
            }
            finally
            {
                // Release the reader lock for the worker collection.
                m_workerListenerLock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Gets all Ids of the current workers.
        /// </summary>
        public ICollection<string> WorkerIds
        {
            get
            {
                // Get the reader lock for the worker collection.
                this.m_workerLock.AcquireReaderLock(Timeout.Infinite);
                try
                {
                    // Returns a snapshot copy, so callers such as Clear can remove workers while
                    // iterating.
                    string[] allWorkerIds = new string[m_workers.Count];
                    m_workers.Keys.CopyTo(allWorkerIds, 0);
                    return allWorkerIds;
                }
                finally
                {
                    m_workerLock.ReleaseReaderLock();
                }
            }
        }

        /// <summary>
        /// Updates a worker's data, based on updates of worker managers
        /// </summary>
        public void UpdateWorkerData(string workerId, string key, object value)
        {
            this.UpdateWorkerData(workerId, new DataEntry[] { new DataEntry(key, value) });
        }

        /// <summary>
        /// Updates a worker's data, based on updates of worker managers
        /// </summary>
        public void UpdateWorkerData(string workerId, IList<DataEntry> data)
        {
            // Get the worker entity information.
            IDataStoreEntity worker = GetWorkerWithReadLock(workerId, false);

            // Get reader lock on the worker event handlers dictionary collection.
            m_workerListenerLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                // Update data and process event handlers for this Worker entity.
                worker.UpdateData(data, this.m_workerEventListeners);
            }
            finally
            {
                m_workerListenerLock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Queries all worker's some data, based on queries of worker observers
        /// </summary>
        public IDictionary<string, object> Query(string workerId, string dataQuery)
        {
            // Get the worker entity information.
            IDataStoreEntity worker = GetWorkerWithReadLock(workerId, false);

            return worker.QueryData(new DataQuery(dataQuery));
        }

        /// <summary>
        /// Queries all deleted worker's some data, based on queries of worker observers
        /// </summary>
        public IDictionary<string, object> QueryDeleted(string workerId, string dataQuery)
        {
            // Get the worker entity information.
            IDataStoreEntity worker = GetWorkerWithReadLock(workerId, true);

            return worker.QueryData(new DataQuery(dataQuery));
        }

        /// <summary>
        /// Gets the value associated with the key for a certain worker
        /// </summary>
        public object GetWorkerData(string workerId, string key)
        {
            // Get the worker entity information.
            IDataStoreEntity worker = GetWorkerWithReadLock(workerId, false);

            return worker.GetData(new DataKey(key));
        }

        /// <summary>
        /// Gets the value associated with the key for a certain (deleted) worker
        /// </summary>
        public object GetDeletedWorkerData(string workerId, string key)
        {
            // Call local method to get the deleted worker info.
            IDataStoreEntity worker = GetWorkerWithReadLock(workerId, true);

            return worker.GetData(key);
        }

        /// <summary>
        /// Deletes the data associated with the key for a certain worker
        /// </summary>
        public void DeleteWorkerData(string workerId, string key)
        {
            // Get the worker entity information.
            IDataStoreEntity worker = GetWorkerWithReadLock(workerId, false);

            // Get reader lock on the worker event handlers dictionary collection.
            m_workerListenerLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                // Delete data and process event handlers for this worker.
                worker.DeleteData(key, this.m_workerEventListeners);
            }
            finally
            {
                m_workerListenerLock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Adds event that should be fired when a worker is added
        /// </summary>
        /// <param name="query">Query to evaluate which workers to fire this event for</param>
        /// <param name="handler">Event to fire, {callback, paramter} is returned when query matches</param>
        /// <param name="keyElementIndex">The data key element to use as the event key</param>
        public void AddWorkerEventListener(string query, DataStoreEventHandler handler, int keyElementIndex, object opaqueData)
        {
            // Acquire the worker listener lock (writer type).
            m_workerListenerLock.AcquireWriterLock(Timeout.Infinite);

            // Add new listener to worker event handlers dictionary.
            try
            {
                // The key includes the index and opaque data, so removal must pass values equal to
                // those used to add it.
                DataQuery dataQuery = new DataQuery(keyElementIndex, query, opaqueData);
                DataStoreEventHandler existingHandler;
                if (!m_workerEventListeners.TryGetValue(dataQuery, out existingHandler))
                {
                    m_workerEventListeners.Add(dataQuery, null);
                }
                // Multicast the handler to share the common dataquery
                m_workerEventListeners[dataQuery] = (DataStoreEventHandler)Delegate.Combine(m_workerEventListeners[dataQuery], handler);
            }
            finally
            {
                // Release the worker listener lock.
                m_workerListenerLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Removes permanent event filter
        /// <param name="query">Query to evaluate which workers to fire this event for</param>
        /// <param name="handler">Event handler to fire</param>
        /// <param name="keyElementIndex">The data key element to use as the event key. Not used to remove the handler</param>
        /// <param name="opaqueData">Also not used to remove the handler</param>
        /// </summary>
        public void RemoveWorkerEventListener(string query, DataStoreEventHandler handler, int keyElementIndex, object opaqueData)
        {
            // Obtain lock (writer type).
            m_workerListenerLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                // Remove listener from workerListener, if found.
                DataQuery dataQuery = new DataQuery(keyElementIndex, query, opaqueData);
                // Throws KeyNotFoundException if no listener with this query, index and opaque
                // data exists.
                m_workerEventListeners[dataQuery] = (DataStoreEventHandler)Delegate.Remove(m_workerEventListeners[dataQuery], handler);

                if (null == m_workerEventListeners[dataQuery])
                    m_workerEventListeners.Remove(dataQuery);
            }
            finally
            {
                // Release lock.
                m_workerListenerLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Processes the query and expands the alternatives in the query, starting at startLevel,
        /// into the set of fully expanded queries. Wildcard parts are skipped.
        /// </summary>
        /// <param name="query">Query with wildcards</param>
        public static void AddExpandedQueriesToSet(string query, int startLevel, Set<string> interestedPropertySet)
        {
            DataQuery dataQuery = new DataQuery(query);
            if (startLevel >= dataQuery.Length)
            {
                throw new ArgumentOutOfRangeException("startLevel");
            }
            List<List<string>> expandedQueries = new List<List<string>>();
            foreach (string queryPart in dataQuery[startLevel])
            {
                if (queryPart != "*")
                {
                    List<string> newEntry = new List<string>();
                    newEntry.Add(queryPart);
                    expandedQueries.Add(newEntry);
                }
            }
            expandedQueries = ExpandQuery(dataQuery, startLevel + 1, expandedQueries);
            // A set created here is local to this method, so the results are lost when null is
            // passed.
            if (interestedPropertySet == null)
                interestedPropertySet = new Set<string>();
            foreach (List<string> aQuery in expandedQueries)
            {
                interestedPropertySet.Add(string.Join(".", aQuery.ToArray()));
            }
        }

        /// <summary>
        /// Takes a set of query beginnings and expands them all by one level from the current level
        /// </summary>
        /// <param name="query">Query with wildcard</param>
        /// <param name="currentLevel">Which part of the query are we currently at</param>
        /// <param name="expandedResultsSoFar">The prior built set of expanded queries</param>
        private static List<List<string>> ExpandQuery(DataQuery query, int currentLevel, List<List<string>> expandedResultsSoFar)
        {
            if (currentLevel >= query.Length)
            {
                return expandedResultsSoFar;
            }
            List<List<string>> newExpandedResults = new List<List<string>>();
            foreach (string queryPart in query[currentLevel])
            {
                if (queryPart != "*")
                {
                    foreach (List<string> expandedResult in expandedResultsSoFar)
                    {
                        List<string> newExpandedResult = new List<string>(expandedResult);
                        newExpandedResult.Add(queryPart);
                        newExpandedResults.Add(newExpandedResult);
                    }
                }
            }
            return ExpandQuery(query, currentLevel + 1, newExpandedResults);
        }


        /// <summary>
        /// Removes all the worker data
        /// </summary>
        public void Clear()
        {
            foreach (string workerId in this.WorkerIds)
                this.RemoveWorkerRegistration(workerId);
        }

        /// <summary>
        /// Returns a worker entity based on the workerId.
        /// </summary>
        internal IDataStoreEntity GetWorkerWithReadLock(string workerId, bool mayBeDeletedWorker)
        {
            // Get the reader lock for the worker collection.
            this.m_workerLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                IDataStoreEntity worker;
                if (!m_workers.TryGetValue(workerId, out worker))
                {
                    // Live workers are checked first; deleted ones are searched only when the
                    // caller allows it.
                    if (!mayBeDeletedWorker || !m_deletedWorkers.TryGetValue(workerId, out worker))
                    {
                        // No deleted worker or may be deleted worker not found. throw worker not found exception.
                        throw new WorkerNotFoundException(workerId);
                    }
                }

                return worker;
            }
            finally
            {
                m_workerLock.ReleaseReaderLock();
            }
        }


        private void WaitForWorkerEventQueueToEmptyHandler(DataStoreEventArgs args)
        {
            ((AutoResetEvent)args.OpaqueData).Set();
        }

        /// <summary>
        /// Wait for all events to complete for a given worker id.
        /// </summary>
        internal void WaitForAllEventsCompleteForWorker(string workerId, int timeout)
        {
            // Process old info / info-empty events before completing
            // here we rely on DDS to have updated it's own structures before raising events to us

            // Get the reader lock for the worker collection.
            this.m_workerLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                IDataStoreEntity worker;

                // Returns at once for an unknown or already removed worker without waiting.
                if (!m_workers.TryGetValue(workerId, out worker))
                {
                    return;
                }
                AutoResetEvent queueEmptyEvent = new AutoResetEvent(false);
                DataStoreEventArgs args = new DataStoreEventArgs();
                args.OpaqueData = queueEmptyEvent;
                worker.AppendCompletionEvent(WaitForWorkerEventQueueToEmptyHandler, args);
                // The worker collection reader lock stays held for the whole wait, so worker
                // addition and removal block until the event fires or the timeout passes.
                queueEmptyEvent.WaitOne(timeout, false);
            }
            finally
            {
                m_workerLock.ReleaseReaderLock();
            }
        }

        #region IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool m_disposed = false;
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Free other state (managed objects).
                if (m_disposed)
                    return;
                m_disposed = true;
                try
                {
                    // Removes every worker before stopping the threads so their removal events can
                    // still be drained.
                    Clear();
                    // reset last because threads may be using the thing without signalling they're asleep
                    // once we terminate the event threads, we don't need to wake them up to know 
                    // that they're not going to be signalled
                    // This was found while running unit tests in 'Team Edition' --- some data stores
                    // were not getting disposed during the test run
                    this.m_terminateEntityEventThreads.Set();
                    // Wait for all the threads to wake up and terminate
                    foreach (Thread t in this.m_entityEventThreads)
                        t.Join();
                    this.m_terminateEntityEventThreads.Close();
                    this.m_entityEventWaiting.Close();
                }
                finally
                {
                    //mark the instance as null since we've been disposed
                    m_theDataStore = null;
                }
            }
        }
        #endregion
    }
}
