using System;
using System.ServiceModel;
using System.Globalization;
using System.Collections.Generic;

using Obrotro.Cds.Protocol.Worker;
using Obrotro.Cds.CdsUtilities;
using Obrotro.Cds.Protocol.Controller;
using Fault = Obrotro.Cds.Protocol.Worker.Fault;
using ErrorType = Obrotro.Cds.Protocol.Worker.ErrorType;
using System.Security.Principal;
using System.ServiceModel.Channels;

namespace Obrotro.Cds.WorkstationAgent
{
    /// <summary>
    /// A new instance serves each call, so all shared state lives in the static fields set by
    /// Initialize; Initialize must run before the host accepts any Get call.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class DataQueryService : IDynamicDataQuery
    {
        #region Public Methods

        /// <summary>
        /// Initialize the service with the given state cache object
        /// </summary>
        /// <param name="cache">The state cache object from which to fetch data</param>
        public static void Initialize(IWorkerStateCache cache)
        {
            // Uses the real system clock; the internal overload lets a test supply its own clock.
            Initialize(cache, new Win32TimerFactory());
        }

        /// <summary>
        /// Initialize the service with the given state cache object and timer factory
        /// </summary>
        /// <param name="cache">The state cache object from which to fetch data</param>
        /// <param name="timerFactory">The timer factory supplying the current time</param>
        internal static void Initialize(IWorkerStateCache cache, ITimerFactory timerFactory)
        {
            // Replaces the cache for every later call, including calls already running, because
            // the field is static and shared.
            DataQueryService.cache = cache;
            DataQueryService.timerFactory = timerFactory;
        }

        #endregion Public Methods

        #region Handlers

        /// <summary>
        /// Service method : Process DataQuery Request
        /// </summary>
        /// <param name="request">Dynamic data query request</param>
        /// <returns>Reply containing fetched properties, timestamp and request ID</returns>
        public GetReply Get(GetRequest request)
        {
            Log.TraceEntryExit("WorkerMonitor.Get - entry");

            try
            {
                // Validation can rewrite the request: a null Query becomes an empty property list,
                // so a query that asks only for the id still passes.
                ValidateRequest(request);
                // Wildcard expansion has to follow validation, because it reads Query.Properties,
                // which validation guarantees to be non-null.
                ReplaceWildcard(request);

                GetReply reply = new GetReply();
                reply.Properties = new List<KeyValuePair<string, string>>();

                // Record the current worker time
                DateTime timestamp = timerFactory.Now;
                QueryExpression queryExpression = request.Query;
                Log.TraceMsg("=========>>>>> WorkerMonitor.Get - query '{0}', {1} properties", request.QueryId, queryExpression.Properties.Count);

                // Iterate thru each property of this query expression and get the value of it from cache
                foreach (String property in queryExpression.Properties)
                {
                    Log.TraceMsg("    property '{0}' synchronous result:", property);

                    // A single property name can yield several key/value pairs; for example, a
                    // wildcard can match one entry per session.
                    IDictionary<string, object> matches = cache.QueryData(property);
                    foreach (KeyValuePair<string, object> match in matches)
                    {
                        // Null values are dropped here, because a null value in the reply marks a
                        // deleted property further down.
                        if (match.Value != null)
                        {
                            KeyValuePair<string, string> replyProperty = new KeyValuePair<string, string>(
                                match.Key,
                                Convert.ToString(match.Value, CultureInfo.InvariantCulture));
                            reply.Properties.Add(replyProperty);
                            Log.TraceMsg("          {0} : {1}", replyProperty.Key, replyProperty.Value);
                        }
                    }
                }

                //
                // If we've been informed about deleted properties,
                // add them to the reply.
                //
                try
                {
                    // This throws KeyNotFoundException when the query id has no registration; both
                    // catch blocks below treat that as a plain one-off Get.
                    PersistentRequest pendingRequest = cache.WorkerMonitor.GetPersistentRequest(request.QueryId);
                    // The notification thread locks the same request object, so reading the
                    // removed list and resetting it happen together.
                    lock (pendingRequest)
                    {
                        Log.TraceMsg("Found previously registered persistent request, reading deleted properties which have not been sent to the data sink service");
                        foreach (String deletedProperty in pendingRequest.PropertiesRemoved)
                        {
                            KeyValuePair<string, string> replyProperty = new KeyValuePair<string, string>(
                                deletedProperty,
                                null);
                            reply.Properties.Add(replyProperty);
                            Log.TraceMsg("          {0} : Deleted", replyProperty.Key);
                        }

                        // Remove the newly added properties so that they will not be added to the next change notification
                        pendingRequest.PostNotificationUpdates(timestamp, request.KeepAlivePeriod);
                    }
                }
                catch (ArgumentNullException)
                {
                    /*
                     * ArgumentNullException may happen if request.QueryId is null.
                     */
                    // Continue
                }
                catch (KeyNotFoundException)
                {
                    /*
                     * Not an error. It just means the Get Method was called directly.
                     */
                    // Continue : Not a persistent request. So, don't need to add deleted properties to the reply.
                }

                // Store the timestamp and record the request
                reply.Timestamp = timestamp.Ticks.ToString(CultureInfo.InvariantCulture);

                // Registration happens after the reply values were read, and both use the same
                // timestamp, so changes made after that moment reach the next notification.
                SendRequestToMonitor(request, timestamp);

                // The expanded property list is counted here, so a Session.* request always counts
                // as a real query.
                if (request.Query.Properties.Count > 0)
                {
                    //
                    // If this query was for more than just the id, then reset the timeout
                    // to increase the interval between calls.
                    //
                    cache.ServerConnectionManager.NotifyContactedByController();
                }

                Log.TraceEntryExit("WorkerMonitor.Get - exit");
                return reply;
            }
            
            catch (Exception exception)
            {
                Log.TraceMsg("DataQueryService.Get: Exception thrown during service action:\n{0}", exception);
                // Rethrown after logging so WCF still returns the fault or error to the caller.
                throw;
            }
        }

        #endregion

        #region Helpers
        /// <summary>Validates the request object with specific requrements</summary>
        /// <param name="request">request object need to be validated.</param>
        private static void ValidateRequest(GetRequest request)
        {
            // A single fault object is shared by every failure branch; only one branch can throw,
            // so it is never reused.
            Fault fault = new Fault();
            if (request == null)
            {
                Log.TraceErr("DataQueryService.ValidateRequest - request is null");
                fault.Message = "request is null";
                fault.Reason = ErrorType.Unknown;
                throw new FaultException<Fault>(fault);
            }

            if (request.Query == null)
            {
                // A missing query is treated as an empty query and is not rejected.
                request.Query = new QueryExpression();
                request.Query.Properties = new List<string>();
            }

            if (request.Query.Properties == null)
            {
                Log.TraceErr("DataQueryService.ValidateRequest - request's query properties is null");
                fault.Message = "Request's Query Expression's Property is null";
                fault.Reason = Obrotro.Cds.Protocol.Worker.ErrorType.Unknown;
                throw new FaultException<Fault>(fault);
            }

            foreach (string property in request.Query.Properties)
            {
                if (property == null)
                {
                    Log.TraceErr("DataQueryService.ValidateRequest - request's query properties contains null");
                    fault.Message = "Request's Query Expression contains Property which is null";
                    fault.Reason = Obrotro.Cds.Protocol.Worker.ErrorType.Unknown;
                    throw new FaultException<Fault>(fault);
                }
            }
        }

        /// <summary>Replace the wildcard in the properties of the request's query</summary>
        /// <param name="request">request object with query need to be replaced.</param>
        private static void ReplaceWildcard(GetRequest request)
        {
            // The expansion goes into a copy, because the loop below iterates the original list
            // and changing it there would throw.
            IList<string> newQueries = new List<string>(request.Query.Properties);

            // Session.* => Session.* + Session.*.* + Session.*.*.*
            foreach (string property in request.Query.Properties)
            {
                if (property == "Session.*")
                {
                    // Remove takes out only the first occurrence, so a duplicate "Session.*" entry
                    // is expanded again on the next pass.
                    newQueries.Remove(property);
                    newQueries.Add("Session.*");
                    newQueries.Add("Session.*.*");
                    newQueries.Add("Session.*.*.*");
                }
            }
            request.Query.Properties = newQueries;
        }

        /// <summary>Send Request to Monitor which monitor the changes of data and passse the change message to Cds Controller</summary>
        /// <param name="request">request object.</param>
        /// <param name="startTime">The time when server start to process the request.</param>
        private static void SendRequestToMonitor(GetRequest request, DateTime startTime)
        {
            Log.TraceEntryExit("SendRequestToMonitor - entry");

            // Only a request that names sink services becomes persistent; any other request
            // removes an earlier registration under the same id.
            if (HasSinkServices(request))
            {
                // Set the current worker time as the start synchronization point
                request.StartFromTimestamp = startTime.Ticks.ToString(CultureInfo.InvariantCulture);

                // Add the request to the worker monitor
                cache.WorkerMonitor.AddDataToBeMonitored(request);
            }
            else
            {
                // RemoveDataToBeMonitored does a dictionary lookup by this id, so a null id must
                // not get that far.
                if (!string.IsNullOrEmpty(request.QueryId))
                {
                    //
                    // Not a persistent request. However, the query could have been
                    // previously persistent, so try to remove any lingering
                    // entries for this query ID.
                    //
                    cache.WorkerMonitor.RemoveDataToBeMonitored(request.QueryId);
                }
            }

            Log.TraceEntryExit("SendRequestToMonitor - exit");
        }

        /// <summary>The request contains sink or not.</summary>
        /// <param name="request">request object need to be checked</param>
        /// <returns>boolean value indicating the request contains sink or not.</returns>
        private static bool HasSinkServices(GetRequest request)
        {
            if (request == null)
            {
                return false;
            }

            if (request.SinkServices == null)
            {
                return false;
            }

            if (request.SinkServices.Count > 0)
            {
                return true;
            }

            return false;
        }
        #endregion

        #region Private Data
        private static IWorkerStateCache cache = null;
        private static ITimerFactory timerFactory = null;

        #endregion Private Data
    }
}
