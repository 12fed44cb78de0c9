using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceModel;
using System.Threading;
using Obrotro.Cds.CdsController.DynamicDataStore;
using Obrotro.Cds.CdsUtilities;
using Obrotro.Cds.Protocol.Controller;
using Obrotro.Cds.Protocol.Worker;
using Fault = Obrotro.Cds.Protocol.Controller.Fault;
using Obrotro.Diagnostics;

namespace Obrotro.Cds.WorkstationAgent
{
    /// <summary>Class implements WorkerMonitor interface</summary>
    public class WorkerMonitor : IWorkerMonitor, IDisposable
    {
        #region Constants
        /// <summary>
        /// Matching against this prefix is ordinal, so it is case-sensitive.
        /// </summary>
        private const string SessionQueryPrefix = "Session.*";
        private const int MinTimeoutMs = 1;
        #endregion

        #region Hash Key For Dictionary
        /// <summary>Class for defining a composite hash key</summary>
        internal class QueryKey : IEquatable<QueryKey>
        {
            /// <summary>Initializes a new instance of the QueryKey class with the given query id and property</summary>
            /// <param name="queryId">query id</param>
            /// <param name="property">property defined in query epxression in request</param>
            public QueryKey(string queryId, string property)
            {
                m_queryId = queryId;
                m_property = property;
            }

            /// <summary>Property that access the Query Id</summary>
            public string QueryId
            {
                get { return m_queryId; }
            }

            /// <summary>Property that access the property of query expression in request</summary>
            public string Property
            {
                get { return m_property; }
            }

            /// <summary>
            /// Keys with the same query id and property are equal, so a listener is removed with a
            /// new key equal to the one it was added with.
            /// </summary>
            public Boolean Equals(QueryKey other)
            {
                if (other == null)
                {
                    return false;
                }
                return m_queryId == other.m_queryId && m_property == other.m_property;
            }

            public override bool Equals(object obj)
            {
                return Equals(obj as QueryKey);
            }

            public override int GetHashCode()
            {
                return (m_queryId + "." + m_property).GetHashCode();
            }

            private string m_queryId;
            private string m_property;
        }
        #endregion
        
        #region Constructor

        /// <summary>Initializes a new instance of the WorkerMonitor class with the given state cache object</summary>
        /// <param name="cache">state cache with which worker communicate to get data.</param>
        public WorkerMonitor(IWorkerStateCache cache)
            : this(cache, new Win32TimerFactory())
        {
        }

        /// <summary>Initializes a new instance of the WorkerMonitor class with the given state cache object and timerFecotry</summary>
        /// <param name="cache">state cache with which worker communicate to get data.</param>
        /// <param name="timer">timer factory is used by WorkerMonitor to decide the send notify event to cds controller.</param>
        internal WorkerMonitor(IWorkerStateCache cache, ITimerFactory timer)
        {
            if (cache == null)
            {
                throw new ArgumentNullException("cache");
            }

            m_cache = cache;
            m_queries = new Dictionary<String, PersistentRequest>();
            m_timerFactory = timer;
            // Auto-reset: one Set wakes a single wait of the dispatcher, and signals that arrive
            // before the dispatcher waits are folded into one.
            m_notifyEvent = new AutoResetEvent(false);
            // Raised each time the dispatcher goes to sleep, so tests can tell when a loop pass
            // has finished.
            m_notificationThreadSleptEvent = new AutoResetEvent(false);
        }
        #endregion Constructor

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "It is used in unit test")]
        internal WaitHandle NotificationSleep
        {
            get { return this.m_notificationThreadSleptEvent; }
        }

        /// <summary>Start the WorkerMonitor.</summary>
        public void StartMonitoring()
        {
            // Must be called at most once; a second call would start a second dispatcher, and
            // Dispose joins only the most recent thread.
            m_notificationThread = new Thread(NotificationDispatcherThreadBody);
            m_notificationThread.Name = "Monitor notification dispatcher";
            m_notificationThread.Start();
        }

        /// <summary>Add data to be monitored according to request.</summary>
        /// <param name="request">request need to be monitored.</param>
        public void AddDataToBeMonitored(GetRequest request)
        {
            Log.TraceEntryExit("WorkerMonitor.AddDataToBeMonitored - entry");

            //
            // Catch all errors which can happen as a result of malformed client requests
            // to avoid the server from crashing (i.e. stack traces will go to external clients)
            //
            PersistentRequest.Validate(request);
            // Re-registering under the same id first removes the old listeners, so the dictionary
            // Add below cannot throw on a duplicate key.
            RemoveDataToBeMonitored(request.QueryId);
            
            PersistentRequest newRequest = null;
            // Between the removal above and this insert, another thread may have registered the
            // same id, and then Add throws ArgumentException.
            lock (m_queries)
            {
                //
                // We've received a registration request, add it to the list of things
                // we need to watch for changes.
                //
                newRequest = new PersistentRequest(request);
                // The listeners are added after the entry is published, so OnDataChanged can find
                // the request as soon as the first event arrives.
                m_queries.Add(request.QueryId, newRequest);
            }

            Log.TraceMsg("WorkerMonitor.AddDataToBeMonitored - request '{0}' with {1} properties", request.QueryId, newRequest.Query.Properties.Count);

            foreach (string property in newRequest.Query.Properties)
            {
                if (property != null)
                {
                    QueryKey key = new QueryKey(request.QueryId, property);

                    // Add watch on data sources
                    if (property.StartsWith(SessionQueryPrefix, StringComparison.Ordinal))
                    {
                        // Register a change listener to get notified when data changes
                        m_cache.AddDataChangedListener(property, 
                            new DataStoreEventHandler(this.OnDataChanged), 1, key);
                    }
                    else
                    {
                        // Register a change listener to get notified when data changes
                        // -1 in SpecifyCount is to indicate that full details about destination parent is required
                        // always
                        m_cache.AddDataChangedListener(property, 
                            new DataStoreEventHandler(this.OnDataChanged), -1, key);
                    }
                }
            }

            // Adds a synthetic event for every session that already exists, so the user-token
            // lookup runs without waiting for a real change.
            if ( newRequest.IsSessionUserRequest )
            {
                Log.TraceMsg("WorkerMonitor.AddDataToBeMonitored - This is special case user request, generate fake update");
                foreach ( string property in newRequest.Query.Properties )
                {
                    if ( PersistentRequest.IsSessionUserQueryPattern(property) )
                    {
                        foreach (string sessionId in m_cache.SessionIds)
                        {
                            DataStoreEventArgs args = new DataStoreEventArgs();
                            args.EventKeyElement = sessionId;
                            args.OpaqueData = new QueryKey(newRequest.QueryId, property);
                            args.Type = ChangeType.Add;
                            this.OnDataChanged(args);
                        }
                    }
                }
            }

            // Wake up the notification thread to test new trigger times
            m_notifyEvent.Set();

            Log.TraceEntryExit("WorkerMonitor.AddDataToBeMonitored - exit");
        }

        /// <summary>Remove the monitor and data, which monitored, according to Query Id</summary>
        /// <param name="queryId">Query id to find the monitor need to be removed.</param>
        public void RemoveDataToBeMonitored(String queryId)
        {
            Log.TraceEntryExit("WorkerMonitor.RemoveDataToBeMonitored - entry for query '{0}'", queryId);

            PersistentRequest request;
            bool found = false;
            lock (m_queries)
            {
                // TryGetValue throws ArgumentNullException on a null id, and callers have to rule
                // that out.
                if (m_queries.TryGetValue(queryId, out request))
                {
                    found = true;
                    m_queries.Remove(queryId);
                }
            }

            if (found)
            {
                Log.TraceMsg("WorkerMonitor.RemoveDataToBeMonitored - found query with {0} properties", request.Query.Properties.Count);

                foreach (string property in request.Query.Properties)
                {
                    Log.TraceMsg("remove watch on property '{0}'", property);

                    try
                    {
                        QueryKey key = new QueryKey(queryId, property);

                        // Delete any watch on datasources
                        if (property.StartsWith(SessionQueryPrefix, StringComparison.Ordinal))
                        {
                            // The arguments must match the ones passed at registration, including
                            // the count of 1 or -1, or the listener is not found.
                            m_cache.RemoveDataChangedListener(property, 
                                new DataStoreEventHandler(this.OnDataChanged), 1, key);
                        }
                        else
                        {
                            m_cache.RemoveDataChangedListener(property,
                                new DataStoreEventHandler(this.OnDataChanged), -1, key);
                        }
                    }
                    catch(KeyNotFoundException)
                    {
                        Log.TraceErr("Attemped to remove listener for property '{0}' which was not registered", property);
                        // just leave it, no biggie
                    }
                }
            }

            Log.TraceEntryExit("WorkerMonitor.RemoveDataToBeMonitored - exit");
        }

        /// <summary>Given a Query ID, returns pending data request for exposing to client</summary>
        /// <param name="queryId">The unique Id of the query</param>
        /// <returns>Pending request for the given Query ID</returns>
        public PersistentRequest GetPersistentRequest(string queryId)
        {
            PersistentRequest request;
            lock (m_queries)
            {
                // The indexer throws KeyNotFoundException for an unknown id; DataQueryService.Get
                // relies on that to spot a one-off query.
                request = m_queries[queryId];
            }
            return request;
        }

        /// <summary>Thread body of notification dispatcher</summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Do not want any exception while communicating with the controller to kill this thread")]
        void NotificationDispatcherThreadBody(object state)
        {
            // Terminate the thread if the work monitor has been disposed
            while (m_isTerminating == false)
            {
                DateTime nextWakeUp = DateTime.MaxValue;
                PersistentRequest[] requests = null;
                lock (m_queries)
                {
                    // The requests are copied out under the lock, so slow network sends below do
                    // not block registration or change handling.
                    requests = new PersistentRequest[m_queries.Count];
                    m_queries.Values.CopyTo(requests, 0);
                }

                int timeout;

                DateTime currentTime = m_timerFactory.Now;

                // Iterate all requests and process each request
                foreach (PersistentRequest request in requests)
                {
                    Log.TraceMsg("NotificationDispatcherThreadBody: deal with {0} request, nextWakeUpTime is {1}", request.QueryId, nextWakeUp);

                    try
                    {
                        lock (request)
                        {
                            // A request that has neither changes nor removals is on the keep-alive
                            // path; any pending change takes the callback path instead.
                            if (request.PropertiesChanged.Count == 0
                                && request.PropertiesRemoved.Count == 0
                                && request.SendKeepAliveMessage)
                            {
                                // We declare the keep alive period to be the time elapsed between the
                                // end of the last request and the beginning of the next one; thus we
                                // just have to add it to the time of the last reply sent to the server
                                // to know when to send the next one
                                DateTime keepAliveSendTime = request.LastNotificationSent + request.KeepAlivePeriod;
                                if (currentTime >= keepAliveSendTime)
                                {
                                    // It is time to send a keep alive message
                                    SendNotification(request);
                                    // One that could not be delivered is tried again a period
                                    // from now, not at once.
                                    keepAliveSendTime = Max(request.LastNotificationSent, currentTime) + request.KeepAlivePeriod;
                                }

                                // Save the time of the next scheduled keep alive message
                                nextWakeUp = Min(nextWakeUp, keepAliveSendTime);
                            }
                            else
                            {
                                // With no first event recorded, the trigger stays at MaxValue, so
                                // the request never fires and adds nothing to the wake time.
                                DateTime triggerTime = DateTime.MaxValue;

                                // Calculate when to call back the client if there are changes
                                if (request.FirstEventReceived.HasValue)
                                {
                                    // This is the start of the calculation
                                    triggerTime = request.FirstEventReceived.Value + request.CallbackDelay;

                                    // This is the end of the calculation
                                    triggerTime = Max(triggerTime, request.LastNotificationSent + request.MinimumDelayBetweenCallbacks);
                                } 

                                Log.TraceMsg("NotificationDispatcherThreadBody: trigger test , currentTime is {0}, triggerTime is {1}", currentTime, triggerTime);
                                //
                                // Compare with the most current time to see if the client callback timer expired
                                //
                                if (currentTime >= triggerTime)
                                {
                                    // Trigger time reached, send the notification
                                    SendNotification(request);
                                }
                                else
                                {
                                    // Otherwise store calculated trigger time
                                    nextWakeUp = Min(nextWakeUp, triggerTime);
                                }
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        //
                        // Trace the exception and continue, do not want to kill the thread
                        //

                        Log.TraceErr("Failed to dispatch data query change notification to controller: Exception {0} ", exception);
                    }
                }

                //
                // Validate the next wakeup time
                //
                TimeSpan sleepTime = nextWakeUp - currentTime;
                // MaxValue minus now is far above Int32.MaxValue ms, so with nothing scheduled the
                // thread sleeps until it is signalled.
                if (sleepTime.TotalMilliseconds > Int32.MaxValue)
                {
                    timeout = Timeout.Infinite;
                }
                else
                {
                    // The cast truncates, so a wake time 0.4 ms away gives 0, which is then raised
                    // to MinTimeoutMs.
                    timeout = (int)sleepTime.TotalMilliseconds;

                    // Timeout value may overflow and produce a negative value; convert it to 0
                    if (timeout < 0)
                    {
                        // A wake time already in the past means the loop runs again right away.
                        timeout = 0;
                    }
                    else
                    {
                        // Check if the request has expired after the calculations above
                        // If that is the case, a short zero timeout will cause an infinite loop;
                        // therefore we add 1 ms to that case to retry the calculation in the next loop iteration
                        if (timeout < MinTimeoutMs)
                        {
                            timeout = MinTimeoutMs;
                        }
                    }
                }

                //
                // Sleep until next trigger time (nextWakeUp) or events (new things to watch)
                //
                Log.TraceMsg("NotificationDispatcherThreadBody: sleep for {0}ms", timeout);
                // Signals the slept event and waits on the notify event in one step, so a test
                // never sees "asleep" before the wait has really started.
                m_timerFactory.SignalAndWait(m_notificationThreadSleptEvent, m_notifyEvent, timeout);
                Log.TraceMsg("NotificationDispatcherThreadBody: woken up");
            }   // while (m_isTerminating == false)
        }

        /// <summary>Sned notification of changes to CDC Controller</summary>
        /// <param name="request">Request which has been changed, need to be communicated with controller.</param>
        void SendNotification(PersistentRequest request)
        {
            Log.TraceEntryExit("WorkerMonitor.SendNotification - entry for request '{0}'", request.QueryId);

            // Record the notification timestamp
            DateTime notificationTimestamp = m_timerFactory.Now;

            // Notify controller about change
            NotifyRequest notifyRequest = new NotifyRequest();
            notifyRequest.ControllerData = request.ControllerData;
            // The previous timestamp lets the controller tell whether it missed a notification in
            // between.
            notifyRequest.PreviousTimeStamp = request.LastNotificationSent.Ticks.ToString(CultureInfo.InvariantCulture);
            notifyRequest.TimeStamp = notificationTimestamp.Ticks.ToString(CultureInfo.InvariantCulture);
            notifyRequest.QueryId = request.QueryId;
            WindowsIdentity sessionIdentity = null;

            List<KeyValuePair<string, string>> updatedProperties = new List<KeyValuePair<string,string>>();
            
            // Add updated properties
            foreach (string property in request.PropertiesChanged)
            {
                IDictionary<String, Object> correspondingData = m_cache.QueryData(property);
                foreach (KeyValuePair<String, object> data in correspondingData)
                {
                    // An identity token is never sent as a property value; for a session-user
                    // request it is used only for impersonation.
                    Boolean isTokenIdentity = data.Value is WindowsIdentity;

                    // Exclude the user identity token if this notification is not for a Session.*.User request
                    // to prevent CDSNotification from getting an exception upon serialization with client
                    if (data.Value != null && !isTokenIdentity)
                    {
                        KeyValuePair<string, string> record = new KeyValuePair<string, string>(
                            data.Key, Convert.ToString(data.Value, CultureInfo.InvariantCulture));
                        updatedProperties.Add(record);
                    }

                    if (request.IsSessionUserRequest)
                    {
                        if (isTokenIdentity)
                        {
                            sessionIdentity = data.Value as WindowsIdentity;
                        }
                    }
                }
            }

            // Add deleted properties
            foreach (string deletedProperty in request.PropertiesRemoved)
            {
                updatedProperties.Add(new KeyValuePair<string, string>(deletedProperty, null));
            }

            if (request.IsSessionUserRequest && sessionIdentity == null)
            {
                Log.TraceMsg("Session user request but no user impersonation token");
                // There is no token yet, so nothing is sent and the pending changes stay; the
                // synthetic events and later changes trigger a retry.
                RequestUserToken();
            }
            else
            {
                notifyRequest.Properties = updatedProperties.ToArray();

                // Get a list of cds controllers used to call the Notify() interface
                IDynamicDataSink controller = null;
                WindowsImpersonationContext impersonationContext = null;
                try
                {
                    bool isMultiforest = m_cache.SupportMultipleForestEnvironment;
                    if(request.IsSessionUserRequest && (sessionIdentity != null))
                    {
                        Log.TraceMsg("Using impersonation token to impersonate logged in user");
                        
                        // Impersonate the logged in user
                        impersonationContext = sessionIdentity.Impersonate();

                        // We must be in a multiforest environment to be impersonating the logged in user
                        isMultiforest = true; 
                    }

                    // Create the channel to the controller using the derived Url so that we can connect across forest boundaries
                    controller = m_cache.ControllerChannelFactory.CreateControllerChannel<IDynamicDataSink>(
                        request.SinkServices, isMultiforest);

                    Log.TraceMsg("=========>>>>> Created IDynamicDataSink Channel");
                }
                catch
                {
                    throw;
                }
                finally
                {
                    if (null != impersonationContext)
                    {
                        impersonationContext.Undo();
                    }
                }

                if (controller != null)
                {
                    IClientChannel channel = controller as IClientChannel;
                    Boolean faulted = false;
                    try
                    {
                        // call Notify() on cds controller
                        Log.TraceMsg("  Notification.QueryId           : {0}", notifyRequest.QueryId);
                        Log.TraceMsg("  Notification.TimeStamp         : {0}", notifyRequest.TimeStamp);
                        Log.TraceMsg("  Notification.PreviousTimeStamp : {0}", notifyRequest.PreviousTimeStamp);
                        if (notifyRequest.Properties == null || notifyRequest.Properties.Length == 0)
                        {
                            Log.TraceMsg("  Notification.Properties        : Empty");
                        }
                        else
                        {
                            Log.TraceMsg("  Notification.Properties");
                            {
                                foreach (KeyValuePair<String, String> pair in notifyRequest.Properties)
                                {
                                    Log.TraceMsg("      {0} : {1}", pair.Key, pair.Value == null ? "Deleted" : pair.Value);
                                }
                            }
                        }

                        NotifyReply notifyReply = controller.Notify(notifyRequest);
                        // The registration is removed before PostNotificationUpdates, but the
                        // request object stays valid for this call.
                        if (notifyReply.CancelRegistration)
                        {
                            // It was a one time only change notification, so get rid of the
                            // existing state associated with the query
                            RemoveDataToBeMonitored(request.QueryId);
                        }

                        // Runs only when Notify succeeded; after a failure the changes stay
                        // pending and are sent again at the next trigger.
                        request.PostNotificationUpdates(notificationTimestamp, notifyReply.KeepAlivePeriod);

                        if (channel != null)
                        {
                            channel.Close();
                        }
                    }
                    catch (FaultException<Fault> e)
                    {
                        Log.TraceErr("Error occured while sending notification Message: {0}, Reason: {1}", e.Message, e.Reason);
                        // Reset the channel on error or else the next call to the same
                        // instance will fail.
                        faulted = true;
                    }
                    catch (CommunicationException ex)
                    {
                        Log.TraceErr("Comms error occured while sending notification Exception: {0}", ex);
                        faulted = true;
                    }
                    catch (TimeoutException)
                    {
                        Log.TraceErr("Timeout occured while sending notification");
                        faulted = true;
                    }
                    // A faulted channel cannot be closed cleanly, so it is aborted instead.
                    if (faulted && channel != null)
                    {
                        channel.Abort();
                    }
                }
                else
                {
                    Log.TraceErr("No valid sink service was found, notification not sent");
                }
            }
            Log.TraceEntryExit("WorkerMonitor.SendNotification - exit for request '{0}'", request.QueryId);
        }

        /// <summary>OnDataChanged Event handler, which is the monitored when data in state cache change</summary>
        /// <param name="args">argument passed in the event handler.</param>
        internal void OnDataChanged(DataStoreEventArgs args)
        {
            if (args == null)
            {
                throw new ArgumentNullException("args");
            }

            // Events from registrations that carry no QueryKey are ignored.
            QueryKey key = args.OpaqueData as QueryKey;

            // Get the associated request object
            if (key == null)
            {
                // not a query key registration
                return;
            }

            Log.TraceEntryExit("WorkerMonitor.OnDataChanged entry, query '{0}'", key.QueryId);
            PersistentRequest request = null;
            lock (m_queries)
            {
                // The event may arrive after the query was removed; a late event is dropped.
                if (m_queries.TryGetValue(key.QueryId, out request) == false)
                {
                    return;
                }
            }

            // Build the property name with the new instance name 
            string name = key.Property;
            if (args.EventKeyElement != null && name.StartsWith(SessionQueryPrefix, StringComparison.Ordinal))
            {
                // Assemble Session.<new sessionid> based on event
                name = "Session." + args.EventKeyElement + name.Substring(SessionQueryPrefix.Length);
            }
 
            lock (request)
            {
                //
                // Record the time we received the first event in
                // this period, so that based on the callback delay
                // we can schedule the earliest callback time.
                //
                if (request.FirstEventReceived.HasValue == false)
                {
                    // Only the first event of a batch sets this time, so a steady stream of
                    // changes cannot push the callback back indefinitely.
                    request.FirstEventReceived = m_timerFactory.Now;
                }

                switch (args.Type)
                {
                    case ChangeType.Add:
                    case ChangeType.Update:
                        request.PropertiesChanged.Add(name);
                        break;
                    case ChangeType.Delete:
                        // Only removals of an exact "Session.*" registration are reported as
                        // deletions; any other removal records just the event time.
                        if (args.EventKeyElement != null
                            && key.Property == SessionQueryPrefix)
                        {
                            request.PropertiesRemoved.Add(name);
                        }
                        break;
                    default:
                        Log.TraceErr("An data store event of unknown type was received");
                        break;
                }
            }

            //
            // Wake up the notification thread to test new trigger times
            m_notifyEvent.Set();

            Log.TraceEntryExit("WorkerMonitor.OnDataChanged exit");
        }

        /// <summary>Compare the value between value1 and value2 and return the smaller One</summary>
        /// <param name="value1">Time stamp need to compared.</param>
        /// <param name="value2">Time stamp need to compared.</param>
        /// <returns>The smaller value between value1 and value2</returns>
        private static DateTime Min(DateTime value1, DateTime value2)
        {
            if (value1 < value2)
            {
                return value1;
            }
            else
            {
                return value2;
            }
        }

        /// <summary>Compare the value between value1 and value2 and return the larger one</summary>
        /// <param name="value1">Time stamp need to compared.</param>
        /// <param name="value2">Time stamp need to compared.</param>
        /// <returns>The larger value between value1 and value2</returns>
        private static DateTime Max(DateTime value1, DateTime value2)
        {
            if (value1 > value2)
            {
                return value1;
            }
            else
            {
                return value2;
            }
        }

        #region IDisposable Members

        /// <summary>Implement IDisposable. Do not make this method virtual.
        /// A derived class should not be able to override this method.</summary>
        public void Dispose()
        {
            Dispose(true);

            // This object will be cleaned up by the Dispose method. Therefore, you should call 
            // GC.SuppressFinalize to take this object off the finalization queue and prevent
            // finalization code for this object from executing a second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>Dispose(bool disposing) executes in two distinct scenarios.
        /// If disposing equals true, the method has been called directly
        /// or indirectly by a user's code. Managed and unmanaged resources
        /// can be disposed.
        /// If disposing equals false, the method has been called by the 
        /// runtime from inside the finalizer and you should not reference 
        /// other objects. Only unmanaged resources can be disposed.</summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Force the notification dispatcher thread to exit
                m_isTerminating = true;
                if (m_notificationThread != null)
                {
                    m_notifyEvent.Set();
                    // Blocks until the dispatcher finishes its current pass, which can include a
                    // network send.
                    m_notificationThread.Join();
                    m_notificationThread = null;
                }

                // Free all concurrency primitives
                if (m_notifyEvent != null)
                {
                    m_notifyEvent.Close();
                    m_notifyEvent = null;
                }
                if (m_notificationThreadSleptEvent != null)
                {
                    // Sets the slept event before closing it, so a waiter does not block on a
                    // handle that is being closed.
                    m_notificationThreadSleptEvent.Set();
                    m_notificationThreadSleptEvent.Close();
                    m_notificationThreadSleptEvent = null;
                }
            }
        }

        /// <summary>Signal the CTX_SessionIdentity_EVENT to request a logon identity token</summary>
        private static void RequestUserToken()
        {
            Log.TraceEntryExit("WorkerMonitor.RequestUserToken entry. ");
            EventWaitHandle sessionIdentityEvent = null;
            try
            {
                Log.TraceMsg("Now opening CTX_SessionIdentity_EVENT.");
                // Other processes see this named event in the global namespace, and only the right
                // to signal it is requested.
                sessionIdentityEvent = EventWaitHandle.OpenExisting(@"Global\CTX_SessionIdentity_EVENT",
                    EventWaitHandleRights.Modify);

                Log.TraceMsg("Now signaling the event.");
                sessionIdentityEvent.Set();

                Log.TraceMsg("Now closing the event handle.");
                // When Set throws, this close is skipped and the handle is left to the finalizer.
                sessionIdentityEvent.Close();
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                Log.TraceMsg("CTX_SessionIdentity_EVENT was not found.");
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.TraceMsg("CTX_SessionIdentity_EVENT event exists, but unauthorized access: {0}",
                    ex.Message);
            }
            catch (IOException ex)
            {
                Log.TraceMsg("WIN32 IO exception occured when opening CTX_SessionIdentity_EVENT event: {0}",
                    ex.Message);
            }
            Log.TraceEntryExit("WorkerMonitor.RequestUserToken exit");
        }

        #endregion

        #region Private Data
        private IWorkerStateCache m_cache;
        private Dictionary<String, PersistentRequest> m_queries;
        private ITimerFactory m_timerFactory;
        private AutoResetEvent m_notifyEvent;
        private AutoResetEvent m_notificationThreadSleptEvent;
        private Thread m_notificationThread;
        private bool m_isTerminating;
        #endregion Private Data
    }
}
