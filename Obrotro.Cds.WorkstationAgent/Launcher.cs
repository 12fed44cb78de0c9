/*
 * Prepares and validates one pending session launch at a time on a workstation agent.
 * PrepareSession accepts or rejects a launch request and records it as the current launch. It may
 * arm a one-shot expiry timer, disconnect an active session, and ask the stack controller to
 * listen, returning the addresses it listens on. Validate later checks the client's ticket and
 * launch reference with the controller's ticketing service and, on Allow, stores any returned
 * session policy in the state cache. The current request and the expiry timer are shared state
 * under one lock; a launch ends through expiry, a denied validation, a session deletion event or
 * disposal.
 */
using Obrotro.Cds.Protocol;
using Obrotro.Cds.Protocol.Controller;
using Obrotro.Cds.Protocol.Worker;
using Obrotro.Cds.CdsUtilities;
using Obrotro.Cds.ProtocolStack;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Xml;
using System.Xml.XPath;
using Obrotro.Cds.CdsController.DynamicDataStore;
using System.IO;

namespace Obrotro.Cds.WorkstationAgent
{
    /// <summary>
    /// WCF serves every call with this single instance, so concurrent PrepareSession, Validate and
    /// timer callbacks all share currentRequest and expiryTimer, which is why they lock
    /// lockInstance.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class Launcher : ILauncher, ILaunch, IDisposable
    {
        /// <summary>
        /// A request carrying this protocol value is treated like one with no protocol, so
        /// PrepareSession keeps the default ICA.
        /// </summary>
        private const string Ica30String = "ica30";
        /// <summary>
        /// Milliseconds handed to the stack controller's Disconnect when PrepareSession finds the
        /// first session Active.
        /// </summary>
        int DisconnectionTimeoutForManualReconnection = 30000; //30 seconds


        /// <summary>
        /// The launch being prepared or awaiting validation; null means none, so any new request is
        /// accepted and Validate denies.
        /// </summary>
        private PrepareRequest currentRequest;
        /// <summary>
        /// One-shot timer that ends the current launch through LaunchExpiryCallback; every stop
        /// disposes it and sets it to null, so null means no expiry is pending.
        /// </summary>
        private ITimer expiryTimer;
        /// <summary>
        /// Guards currentRequest and expiryTimer. Monitor locks are reentrant, so code already
        /// holding it can call CanAcceptRequest and LaunchExpiryCallback, which take it again.
        /// </summary>
        private object lockInstance;
        /// <summary>
        /// Taken once from the state cache in the constructor; used to disconnect sessions and to
        /// start and stop listening.
        /// </summary>
        private IStackController stackController;
        private ITimerFactory timerFactory;

        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "temp until development completed, when this field will be used")]
        private IWorkerStateCache stateCache;

        /// <summary>
        /// Uses a Win32TimerFactory for the expiry timer.
        /// </summary>
        public Launcher(IWorkerStateCache stateCache)
            : this(stateCache, new Win32TimerFactory())
        {
        }

        /// <summary>
        /// Reads the stack controller from the state cache and subscribes to its session data
        /// changes, so the cache must supply both at construction.
        /// </summary>
        public Launcher(IWorkerStateCache stateCache, ITimerFactory timerFactory)
        {
            if (stateCache == null)
            {
                throw new ArgumentNullException("stateCache");
            }

            if (timerFactory == null)
            {
                throw new ArgumentNullException("timerFactory");
            }

            lockInstance = new object();

            this.stateCache = stateCache;
            stackController = this.stateCache.StackController;
            this.timerFactory = timerFactory;
            // Listen for the deletion of the session
            string key = string.Format(CultureInfo.InvariantCulture, "{0}.*", "Session");
            // Keys matching Session.* cover per-session entries such as the Session.<id>.State
            // value read by FindCurrentSessionState.
            stateCache.AddDataChangedListener(key, SessionDeletedEventHandler, -1, null);
        }

        /// <summary>
        /// Session was deleted, so remove any current launch
        /// </summary>
        /// <param name="arg">data store event arguments</param>
        internal void SessionDeletedEventHandler(DataStoreEventArgs arg)
        {
            lock (lockInstance)
            {
                // Only deletes end the launch; other change types are ignored. Unlike
                // ForceEndOfLaunch, this path clears the launch without telling the stack
                // controller to stop listening.
                if (arg.Type == ChangeType.Delete)
                {
                    if (currentRequest != null)
                    {
                        Log.TraceMsg("Session deleted - remove any current launch");
                        if (expiryTimer != null)
                        {
                            Log.TraceMsg("Stopping expiry timer");
                            expiryTimer.Dispose();
                            expiryTimer = null;
                        }
                        currentRequest = null;
                    }
                }
            }
        }

        /// <summary>
        /// Callers hold lockInstance. An OperationFailedException from StopListening is only
        /// logged, so the launch is still cleared; any other exception propagates and leaves
        /// currentRequest set.
        /// </summary>
        private void ForceEndOfLaunch()
        {
            if (currentRequest != null)
            {
                Log.TraceMsg("Expiring launch");
                if (stackController != null)
                {
                    try
                    {
                        stackController.StopListening(currentRequest.LaunchToken);
                    }
                    catch (OperationFailedException ex)
                    {
                        Log.TraceErr("Error {0} when Stopping stack from listening.", ex.Message);
                    }
                }
                currentRequest = null;
            }
        }

        /// <summary>
        /// Stops the timer first so it cannot fire again, then ends the launch. Runs as the timer
        /// callback and is also called directly with null from PrepareSession's failure paths and
        /// from Dispose.
        /// </summary>
        private void LaunchExpiryCallback(object arg)
        {
            lock (lockInstance)
            {
                if (expiryTimer != null)
                {
                    expiryTimer.Dispose();
                    expiryTimer = null;
                }
                ForceEndOfLaunch();
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Not handling all exceptions would stop the service")]
        public PrepareReply PrepareSession(PrepareRequest request)
        {
            // Exceptions are logged and rethrown; this catches the null-request check and anything
            // not converted to a Failed reply inside.
            try
            {
                if (request == null)
                {
                    throw new ArgumentNullException("request");
                }
                Log.TraceEntryExit("=========>>>>> PrepareSession entry");
                PrepareReply reply = new PrepareReply();
                lock (lockInstance)
                {
                    // Returns Success or Overloaded; on Success any earlier launch's timer is
                    // already stopped, and the new request replaces the old one below.
                    PrepareResult result = CanAcceptRequest(request);

                    if (result != PrepareResult.Success)
                    {
                        Log.TraceErr("PrepareSession failed: {0}", result);
                        reply.Result = result;
                    }
                    else
                    {
                        currentRequest = request;
                        // A Timeout of zero or less arms no timer, so the launch lasts until
                        // something else ends it.
                        if (request.Timeout > 0)
                        {
                            Log.TraceMsg("Launch Expiration Timeout: {0}", request.Timeout);
                            // Timeout is in milliseconds, so 60000 expires the launch after 60 s.
                            // A period of ITimer.Never means no repeat, so the timer fires once.
                            expiryTimer = timerFactory.CreateTimer(LaunchExpiryCallback, null, TimeSpan.FromMilliseconds(request.Timeout), ITimer.Never);
                        }
                        try
                        {
                            WorkerSessionState? sessionState = FindCurrentSessionState();
                            // Only the first session id is looked at; when it is Active it is
                            // disconnected to make way for the new launch.
                            if (sessionState == WorkerSessionState.Active && sessionState.HasValue)
                            {
                                Log.TraceMsg("Disconnecting current active session");
                                // to start with, just test for the current restrictions, i.e. only the active session's session id is relevant at this time
                                // so just disconnect the current active console session.
                                stackController.Disconnect(stateCache.SessionIds[0], TimeSpan.FromMilliseconds(DisconnectionTimeoutForManualReconnection));
                                Log.TraceMsg("Session disconnected");
                                
                            }

                            if (request.Settings != null)
                            {
                                Log.TraceMsg("Settings received from controller and ignored:{0}", request.Settings.OuterXml);
                            }
                            // Can't pass 0 as a timeout
                            TimeSpan timeout = currentRequest.Timeout <= 0 ? TimeSpan.MaxValue : TimeSpan.FromMilliseconds((currentRequest.Timeout / 2));
                            try
                            {
                                // Example: Protocol null, empty or ica30 activates ICA; any other
                                // value, such as RDP, is activated as given.
                                string protocol = "ICA";
                                //If the controller send a protocol other than ica30 (value sent by VDA when there is no protocol detail in the ICA file created.), then update the protocol name on the stack controller.
                                if (!(string.IsNullOrEmpty(request.Protocol)) && request.Protocol != Ica30String)
                                    protocol = request.Protocol;

                                // We will pass the session Id in future when the Multiple sessions is implemented.
                                stackController.ActivateProtocol(protocol, "SessionIdForFutureUseNotUsedNow");

                                // Listens for the launch token; the returned details become the
                                // addresses in the reply.
                                ProtocolConnectionDetails stackDetails = stackController.StartListening(currentRequest.LaunchToken, timeout, request.SessionProperties);

                                reply.Result = PrepareResult.Success;
                                reply.Addresses = new List<Address>();
                                // Null details still give Success, with an empty address list.
                                if (stackDetails != null && stackDetails.IPDetails != null)
                                {
                                    foreach (ProtocolIPPortDetails item in stackDetails.IPDetails)
                                    {
                                        // Only the exact string FQDN maps to
                                        // FullyQualifiedDomainName; any other type, including
                                        // null, is reported as DottedQuad.
                                        Address address = new Address();
                                        address.AddressValue = item.IPAddress;
                                        address.Ports = item.Ports;
                                        // Translating the IP address type received from the StackController to 
                                        //the IP Address type eunmeraton expected by the SF SDK 
                                        if (item.IPAddressType == "FQDN")
                                            address.AddressType = AddressType.FullyQualifiedDomainName;
                                        else
                                            address.AddressType = AddressType.DottedQuad;

                                        reply.Addresses.Add(address);
                                    }
                                }
                            }
                            catch (OperationFailedException e)
                            {
                                // The reply says Failed, and LaunchExpiryCallback, reentering the
                                // held lock, disposes the timer just armed, asks the stack to stop
                                // listening and clears currentRequest so a new launch can be
                                // accepted.
                                reply.Result = PrepareResult.Failed;
                                if (e.InnerException != null)
                                {
                                    Log.TraceErr("StartListening call to comms stack has failed, exception {0}, innerExceptionType {1}", e.Message, e.InnerException.GetType());
                                }
                                else
                                {
                                    Log.TraceMsg("StartListening call to comms stack has failed, exception {0}", e);
                                }
                                LaunchExpiryCallback(null);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any other failure, such as in the disconnect or protocol activation,
                            // ends the launch the same way before reporting Failed.
                            LaunchExpiryCallback(null);
                            Log.TraceErr("Unexpected exception {0} while preparing for session", ex.ToString());
                            reply.Result = PrepareResult.Failed;
                        }
                    }
                }
                Log.TraceEntryExit("PrepareSession exit, result {0}", reply.Result);
                return reply;
            }
            catch (Exception e1)
            {
                Log.TraceMsg("Launcher.PrepareSession: Exception thrown during service action:\n{0}", e1);
                throw;
            }
        }

        /// <summary>
        /// With no current launch any request is accepted. With one, a different BrokeringToken is
        /// rejected; a matching token is accepted unless the first session is Connecting and the
        /// DeviceID values differ. Example: same token, Connecting, DeviceID A then B gives
        /// Overloaded; both missing compare as null and are accepted.
        /// </summary>
        private PrepareResult CanAcceptRequest(PrepareRequest request)
        {
            lock (lockInstance)
            {
                if (currentRequest != null)
                {
                    bool okToAccept = true;
                    if (currentRequest.BrokeringToken != request.BrokeringToken)
                    {
                        Log.TraceMsg("Rejecting new request as brokering token does not match");
                        okToAccept = false;
                    }
                    else
                    {
                        WorkerSessionState? sessionState = FindCurrentSessionState();
                        if (sessionState == WorkerSessionState.Connecting && sessionState.HasValue)
                        {
                            string currentDeviceId = FindSessionPropertiesFromList("DeviceID", currentRequest.SessionProperties);
                            string newDeviceId = FindSessionPropertiesFromList("DeviceID", request.SessionProperties);
                            if (currentDeviceId != newDeviceId)
                            {
                                Log.TraceMsg("Rejecting new request as device id does not match");
                                okToAccept = false;
                            }
                        }
                    }

                    if (okToAccept)
                    {
                        // Accepting a repeat stops the old expiry timer so it cannot end the
                        // replacement; PrepareSession then stores the new request and may arm a
                        // new timer.
                        if (expiryTimer != null)
                        {
                            expiryTimer.Dispose();
                            expiryTimer = null;
                        }
                    }
                    else
                    {
                        Log.TraceErr("PrepareSession failed: overloaded");
                        return PrepareResult.Overloaded;
                    }
                }
            }
            return PrepareResult.Success;
        }

        /// <summary>
        /// Reads the state of the first session id only. Example: id 2 gives the key
        /// Session.2.State. No session ids or a missing key give null.
        /// </summary>
        private WorkerSessionState? FindCurrentSessionState()
        {
            IList<string> sessionids = stateCache.SessionIds;
            WorkerSessionState? sessionState = null;
            if (sessionids.Count > 0)
            {
                try
                {
                    string key = string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}", "Session", sessionids[0], "State");
                    sessionState = (WorkerSessionState)stateCache.GetData(key);
                }
                catch (KeyNotFoundException)
                {
                    sessionState = null;
                }
            }
            return sessionState;
        }

        /// <summary>
        /// Returns the value of the first entry whose key matches exactly; a null list or no match
        /// gives null.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures", Justification = "This is not a public API")]
        private static string FindSessionPropertiesFromList(string key, IList<KeyValuePair<string, string>> sessionSettings)
        {
            if(sessionSettings!=null)
            {
                foreach (KeyValuePair<string, string> item in sessionSettings)
                {
                    if (item.Key == key)
                    {
                        return item.Value;
                    }
                }
            }

            return null;
        }

        #region IDisposable Members

        /// <summary>
        /// Dispose(false) does no work, as all cleanup here touches managed objects.
        /// </summary>
        ~Launcher()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposal stops the expiry timer and tells the stack to stop listening for any
                // pending launch.
                LaunchExpiryCallback(null);
                ForceEndOfLaunch();
            }
        }

        #endregion

        #region ILaunch Members
        /// <summary>
        /// Denies at once when there is no current launch or no DesktopId; otherwise sends the
        /// launch token, launch reference, ticket and client details to the controller's ticketing
        /// service and returns its reply. The whole call runs under lockInstance.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification="Do not want any sorts of exception to terminate the agent, we will log the error")]
        public ValidateReply Validate(string ticket, string ticketType, string launchRef, ClientConnectionInfo clientInfo, string session)
        {
            lock (lockInstance)
            {
                //////////////////////////////////////////////////////////////////////
                /// stop the expiry timer
                if (expiryTimer != null)
                {
                    // Stopping it here keeps the launch from expiring while the controller is
                    // consulted; a Deny below re-arms it.
                    expiryTimer.Dispose();
                    expiryTimer = null;
                }

                ValidateRequest vRequest = new ValidateRequest();
                ValidateReply vReply = new ValidateReply();

                if (currentRequest == null)
                {
                    Log.TraceMsg("Launcher.Validate - no current active launch - Deny");
                    vReply.ValidateResult = ValidateResult.Deny;
                }
                else
                {
                    Log.TraceMsg("=========>>>>> Launcher.Validate: session '{0}'", session);
                    Log.TraceMsg("    ticket is {0}", string.IsNullOrEmpty(ticket) ? "missing" : "present");
                    Log.TraceMsg("    launch ref is {0}", string.IsNullOrEmpty(launchRef) ? "missing" : "present");

                    // Read DesktopId value from dynamic data store statevalues section. If the DesktopId 
                    // is empty or null, just reply deny because it is a serious error which shouldn't happen.

                    string desktopId = null;
                    try
                    {
                        // The as cast turns a non-string value into null, which is denied like a
                        // missing key.
                        desktopId = stateCache.GetData("Workstation.StateValues.DesktopId") as string;
                    }
                    catch (KeyNotFoundException)
                    {
                        desktopId = null;
                    }

                    if (string.IsNullOrEmpty(desktopId))
                    {
                        Log.TraceErr("DesktopId not found or is empty");
                        vReply.ValidateResult = ValidateResult.Deny;
                    }
                    else
                    {
                        // Log client connection details
                        if (clientInfo != null)
                        {
                            Log.TraceMsg("    client h/w id {0}", clientInfo.ClientHardwareID);
                            Log.TraceMsg("    client addr {0}", clientInfo.ClientAddress);
                            Log.TraceMsg("    client name {0}", clientInfo.ClientName);
                        }
                        else
                        {
                            Log.TraceMsg("Launcher.Validate: No client info!!");
                        }

                        vRequest.LaunchToken = currentRequest.LaunchToken;
                        vRequest.LaunchReference = launchRef;
                        vRequest.ClaimedSessionInformation = clientInfo;
                        vRequest.WorkerId = stateCache.ServerConnectionWorkerId;
                        // only set the ticket details if a ticket is presented
                        if (ticket != null)
                        {
                            // A null ticket leaves Ticket unset, while an empty string still sends
                            // one with empty data.
                            vRequest.Ticket = new Ticket();
                            vRequest.Ticket.Data = ticket;
                            vRequest.Ticket.Type = ticketType;
                        }
                        vRequest.LaunchReference = launchRef;

                        WorkerConnectionInfo connectionInfo = new WorkerConnectionInfo();
                        // The detected protocol is reported as ICA whatever protocol
                        // PrepareSession activated.
                        connectionInfo.Protocol = ConnectionProtocol.Ica;
                        connectionInfo.DesktopId = desktopId;
                        vRequest.DetectedSessionInformation = connectionInfo;

                        ITicketing channel = null;
                        IClientChannel clientChannel = null;
                        try
                        {
                            bool supportMultipleForestEnvironment = stateCache.SupportMultipleForestEnvironment;
                            // The channel goes to the ticket services named in the current
                            // request.
                            channel = stateCache.ControllerChannelFactory.CreateControllerChannel<Obrotro.Cds.Protocol.Controller.ITicketing>(currentRequest.TicketServices, supportMultipleForestEnvironment);
                            clientChannel = channel as IClientChannel;

                            if (channel != null)
                            {
                                // The controller's reply replaces the local one whole; the channel
                                // is closed only after the call returns normally.
                                vReply = channel.Validate(vRequest);

                                if (clientChannel != null)
                                {
                                    clientChannel.Close();
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Log.TraceErr("An error has occured while trying to validate ticket / launch reference, Exception {0} of type {1}", e.Message, e.GetType());
                            vReply.ValidateResult = ValidateResult.Deny;
                            if (clientChannel != null)
                            {
                                // Abort rather than Close after a failure, as closing a faulted
                                // WCF channel can itself throw.
                                clientChannel.Abort();
                            }
                        }
                    }

                }
                // A denied launch is over, so the next launch is accepted. The expiry timer ends
                // it at once, outside this call, as the stack told to stop listening is the one
                // waiting for this answer.
                if (vReply.ValidateResult == ValidateResult.Deny && currentRequest != null)
                {
                    // With a due time of zero the callback runs on a timer thread and waits on
                    // lockInstance until Validate returns, then disposes itself, stops listening
                    // and clears currentRequest.
                    expiryTimer = timerFactory.CreateTimer(LaunchExpiryCallback, null, TimeSpan.Zero, ITimer.Never);
                }
                // On a successful validation, the controller may provide some policy
                // We need to apply this to the keys under the SessionSettings section 
                // of the dyanmic data store.
                if (vReply.ValidateResult == ValidateResult.Allow && vReply.Settings!=null)
                  {
                        Log.TraceMsg("Setting policy settings");
                        /// Add the policy settings here
		                XPathNavigator navigator = vReply.Settings.CreateNavigator ();
		                // Looks for a SessionSettings child of Settings in the same namespace. Its
		                // inner XML must form one root element for LoadXml; that element goes to
		                // AddPolicyConfiguration under the session name. Example: SessionSettings
		                // containing one Policy element stores that Policy element.
		                if (navigator.MoveToChild ("SessionSettings", navigator.NamespaceURI)) {
			                XmlDocument doc = new XmlDocument ();
			                string innerXml = navigator.InnerXml;
			                if (!string.IsNullOrEmpty (innerXml)) {
                                doc.LoadXml (innerXml);
				                XmlElement element = doc.DocumentElement;
				                stateCache.AddPolicyConfiguration (session, element);
			                }
		                   }
	                    }
                // After Allow the launch stays current with no expiry timer, so a request with
                // another brokering token gets Overloaded until the session is deleted or the
                // agent disposed.
                return vReply;
            }
        }

        /// <summary>
        /// Used when debugging to see what policy we got back from the controller
        /// </summary>
        /// <param name="innerXml"></param>
        [System.Diagnostics.Conditional("DEBUG")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Do not want any sorts of exception to terminate the agent, we will log the error")]
        private static void WritePicaPolicy(string innerXml)
        {
            // Conditional on DEBUG, so calls to it are compiled only in DEBUG builds; write errors
            // are logged rather than thrown.
            try
            {
                TextWriter tw = new StreamWriter(@"c:\xml\picaPolicy.xml");
                tw.WriteLine(innerXml);
                tw.Close();
                
            }
            catch (Exception e)
            {
                Log.TraceErr("Error while saving picaPolicy.xml {0}", e.ToString());
            }
        }
        #endregion
    }
}
