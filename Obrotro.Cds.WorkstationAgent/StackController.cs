namespace Obrotro.Cds.WorkstationAgent
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.Reflection;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceProcess;
    using System.Threading;
    using System.Xml;
    using System.Xml.XPath;
    using Obrotro.Cds.ProtocolStack;
    using Obrotro.Cds.CdsController.DynamicDataStore;
    using Obrotro.Cds.CdsController.Portica;
    using Obrotro.Cds.CdsUtilities;
    using Obrotro.Cds.Protocol;
    using Obrotro.Cds.Protocol.Controller;
    using Obrotro.Cds.StackManager;
    using Obrotro.Cds.WorkstationAgent;
    using Obrotro.Portica.Sdk;

    /// <summary>
    /// Stack Controller implements the functionality needed to control
    /// a set of pluggable protocol stacks.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Reentrant)]
    public class StackController : IStackController, IStackManager, IDisposable
    {
        // Retry interval for failed annoyance messages (in milliseconds)
        private const int FailedAnnoyanceMessageRetryInterval = 5000;

        // constant value for stack name if unavailable
        private const string UnknownStackName = "UNKNOWN";

        // Permitted keys for reporting session monitoring
        private List<string> m_validSessionMonitoringKeys;

        // Worker state.
        private IWorkerStateCache m_cache;

        // Sessions on this worker.
        private Dictionary<string, WorkerSession> m_sessions;

        // Credentials the controller returned when a session's ticket was validated, by session.
        private Dictionary<string, Credentials> m_ticketCredentials = new Dictionary<string, Credentials>();
        /// <summary>
        /// Never equal to an ID made by CreateNewSession, so the first lookup finds no session. It
        /// is set to empty after a session is removed. This class reads and changes it and
        /// m_sessions mostly under lock (m_sessions), since a single reentrant service instance can
        /// be re-entered while an outgoing call is in progress.
        /// </summary>
        private string m_currentSessionId = "0";

        // Temporarily stored session properties passed to us by a brokering agent before we receive the
        // IProtocolStack.LoadCompleted callback for the newly created home session.
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
        private IList<KeyValuePair<string, string>> m_prepareBrokeredSessionData;

        // The thread that displays the 'annoyance dialog'
        private Thread m_annoyanceThread;

        // Annoyance data for the current session
        private AnnoyanceProfile m_annoyanceProfile;

        // An event for the annoyance thread that can be signalled to warn the thread that either the profile or the requirement for it has changed.
        private AutoResetEvent m_annoyanceThreadEvent;

        // A lock for the annoyance thread to use with annoyance data and the thread.
        private object m_annoyanceLock;

        // Gives access to a timer that can be used to implement window period.
        private ITimerFactory m_timerFactory;

        // So that we know when all protocols stacks have reported and the stacks status is correct.
        private int m_protocolLoadCount;

        // Pluggable protocol stacks
        // Active protocol stack.
        private ProtocolStackMember m_activeProtocolStack;

        // Collection of pluggable protocol stacks.
        private Dictionary<string, ProtocolStackMember> m_protocolStacks;

        // Portica stack controller.
        private PorticaStackController m_porticaStackController;

        /// <summary>
        /// Initializes a new instance of the <see cref="StackController"/> class.
        /// </summary>
        /// <param name="cache">State cache from which to obtain stack state.</param>
        public StackController(IWorkerStateCache cache)
            : this(cache, new Win32TimerFactory())
        {
        }

        /// <summary>
        /// This constructor is only visible to this component and its unit tests which are in the same assembly.
        /// The second argument listed below enables a fake win32 timer factory to be plugged in for testing purposes.
        /// </summary>
        /// <param name="cache">The state cache for accessing state.</param>
        /// <param name="timerFactory">A factory for creating window period timers for testing VM stop behavior.</param>
        internal StackController(IWorkerStateCache cache, ITimerFactory timerFactory)
        {
            Log.TraceEntryExit("StackController constructor - entry: stack ");
            m_cache = cache;
            m_sessions = new Dictionary<string, WorkerSession>();
            // The factory's Now supplies the time used for session IDs and start times.
            m_timerFactory = timerFactory;
            m_protocolStacks = new Dictionary<string, ProtocolStackMember>();
            m_annoyanceLock = new object();
            m_annoyanceThreadEvent = new AutoResetEvent(false);
            // Only these monitoring keys are copied from a stack into the session's state; see
            // SessionStateChanged.
            m_validSessionMonitoringKeys = new List<string>();
            m_validSessionMonitoringKeys.Add("Client.Address");
            m_validSessionMonitoringKeys.Add("Client.Name");
            m_validSessionMonitoringKeys.Add("Client.HardwareId");
            m_validSessionMonitoringKeys.Add("Connection.EncryptionLevel");
            m_validSessionMonitoringKeys.Add("Display.HorizontalResolution");
            m_validSessionMonitoringKeys.Add("Display.VerticalResolution");
        }

        /// <summary>
        /// Implements the Initialize method of the IStackControl interface.
        /// </summary>
        public void Initialize()
        {
            LoadProtocols();
        }

        /// <summary>
        /// Implements the Uninitialize method of the IStackControl interface.
        /// </summary>
        public void Uninitialize()
        {
            UnloadProtocols();
        }

        /// <summary>
        /// Implements the ValidateConnection method of the IStackController interface.
        /// </summary>
        /// <param name="protocolStack">The protocol stack requesting the validate</param>
        /// <param name="protocolSession">The session initiating the connection.</param>
        /// <param name="token">The token associated with the connection if one is set.</param>
        /// <param name="callersClientDetails">The client details information of the client calling for the ticket validation</param>
        /// <returns>The validation info.</returns>
        public ValidationResult ValidateConnection(string protocolStack, ProtocolSession protocolSession, string token, ClientDetails callersClientDetails)
        {
            Log.TraceEntryExit("=========>>>>> StackController.ValidateConnection - entry: stack {0} requests a ticket type {1} validation, {2}", GetStackName(protocolStack), callersClientDetails.TicketType, callersClientDetails.Ticket);
            ValidateReply reply = null;

            // Requires ActivateProtocol to have selected a stack. The caller's details are stored
            // on it before validation, so they are kept even when validation throws or denies.
            m_activeProtocolStack.StackClientDetails = callersClientDetails;
            m_activeProtocolStack.StackProtocolSession = protocolSession;

            ClientConnectionInfo clientConnectionInfo;
            Credentials credentials = null;
            try
            {
                clientConnectionInfo = new ClientConnectionInfo();
                clientConnectionInfo.ClientAddress = callersClientDetails.ClientAddress;
                clientConnectionInfo.ClientHardwareID = callersClientDetails.ClientHardwareID;
                clientConnectionInfo.ClientName = callersClientDetails.ClientName;
                // The broker's reply decides the result. Any exception is logged and rethrown to
                // the stack unchanged.
                reply = m_cache.Launcher.Validate(callersClientDetails.Ticket, callersClientDetails.TicketType, callersClientDetails.LaunchRef, clientConnectionInfo, protocolSession.Id);
                credentials = reply.Credentials;
                m_ticketCredentials[protocolSession.Id] = credentials;
            }
            catch (Exception e)
            {
                Log.TraceErr("failed during ticket validate with exception {0}", e);
                throw;
            }

            WorkerSession s;
            // Licence and reminder data are recorded only for a session this controller already
            // tracks with a user set. Otherwise the reply is still returned.
            if (ValidateResult.Deny != reply.ValidateResult)
            {
                if (m_sessions.TryGetValue(protocolSession.Id, out s)
                    && s.User != null)
                {
                    // Only Allow grants the licence. Any other result that is not Deny is stored
                    // as false, and no reminder profile is read for it.
                    s.LicenseResult = (ValidateResult.Allow == reply.ValidateResult);
                    if (s.LicenseResult)
                    {
                        // Reads LicensingResult/AnnoyanceProfile from the reply settings in the
                        // settings' own namespace. If either element is absent, the session keeps
                        // its previous profile.
                        XPathNavigator validateNavigator = reply.Settings.CreateNavigator();
                        if (validateNavigator.MoveToChild("LicensingResult", validateNavigator.NamespaceURI))
                        {
                            if (validateNavigator.MoveToChild("AnnoyanceProfile", validateNavigator.NamespaceURI))
                            {
                                s.AnnoyanceProfile = validateNavigator.Value;
                                // Each MoveToParent undoes one successful MoveToChild, so the
                                // navigator ends where it started.
                                validateNavigator.MoveToParent();
                            }

                            validateNavigator.MoveToParent();
                        }
                    }
                }
            }

            ValidationResult result = new ValidationResult();

            // translate and return back to controller, and on to client.
            if (credentials != null)
            {
                // Credentials are copied field by field only when the broker supplied them.
                // Otherwise result.Credentials is not assigned.
                result.Credentials = new ProtocolCredentials();
                result.Credentials.Domain = credentials.Domain;
                result.Credentials.Name = credentials.Name;
                result.Credentials.Password = credentials.Password;
            }

            result.ExtensionData = reply.ExtensionData;
            result.Settings = reply.Settings;
            // Sent as the enum name, such as Allow or Deny. AllowUser compares this text
            // case-insensitively.
            result.ValidateResult = reply.ValidateResult.ToString();
            Log.TraceEntryExit("StackController.ValidateConnection - exit: result {0}", reply.ValidateResult);

            return result;
        }

        /// <summary>
        /// Implements the AllowUser method of the IStackController interface.
        /// </summary>
        /// <param name="protocolStack">The protocol stack requesting the validate</param>
        /// <param name="session">The session initiating the connection.</param>
        /// <param name="token">The token associated with the connection if one is set.</param>
        /// <param name="callersClientDetails">The client details information of the client calling for the ticket validation</param>
        /// <returns>True if the user is allowed to use this ICA stack; false otherwise.</returns>
        public bool AllowUser(string protocolStack, ProtocolSession session, string token, Obrotro.Cds.StackManager.ClientDetails callersClientDetails)
        {
            Log.TraceEntryExit("StackController.AllowUser- entry: stack {0} validation", GetStackName(protocolStack));
            bool allowUser = false;

            ValidationResult validateResult = ValidateConnection(protocolStack, session, token, callersClientDetails);
            if (validateResult != null)
            {
                // Only an Allow result admits the user, and every other result gives false.
                if ("Allow".Equals(validateResult.ValidateResult, StringComparison.OrdinalIgnoreCase))
                {
                    allowUser = true;
                }
            }

            Log.TraceEntryExit("StackController.AllowUser - exit: result {0}", validateResult.ValidateResult);
            return allowUser;
        }

        /// <summary>
        /// Implements the GetPolicyConfiguration method of the IStackController interface.
        /// </summary>
        /// <param name="protocolStack">The protocol stack requesting the policy.</param>
        /// <param name="session">The session for which the policy configuration is required.</param>
        /// <returns>The policy configuration information <c>Session.Configuration</c> defines the shape of this data.</returns>
        public string GetPolicyConfiguration(string protocolStack, string session)
        {
            Log.TraceEntryExit("StackController.GetPolicyConfiguration - entry: stack {0}", GetStackName(protocolStack));
            XmlElement xmlPolicyConfiguration = m_cache.GetPolicyConfiguration(session);
            if (xmlPolicyConfiguration != null)
            {
                return xmlPolicyConfiguration.OuterXml;
            }
            else
            {
                // An empty string, not null, tells the stack there is no policy for this session.
                return String.Empty;
            }
        }

        /// <summary>
        /// Implements the LicenseRequest method of the IStackController interface.
        /// </summary>
        /// <param name="protocolStack">The protocol stack requesting the license response.</param>
        /// <param name="session">The session for which the license response is required.</param>
        /// <returns>Boolean license response true is a license has been obtained 
        /// which aligns with where the first phase, ie. authentication, was performed.
        /// False otherwise. </returns>
        public bool LicenseRequest(string protocolStack, string session)
        {
            Log.TraceEntryExit("StackController.LicenseRequest - entry: stack {0} requests license response", GetStackName(protocolStack));
            bool licenseResponse = false;
            WorkerSession s;
            // Answers false for a session that is not tracked or has no user yet. For a tracked
            // session it also restarts the licensing reminder with the profile saved by
            // ValidateConnection.
            if (m_sessions.TryGetValue(session, out s)
                && s.User != null)
            {
                licenseResponse = s.LicenseResult;
                ShowAnnoyance(session, s.AnnoyanceProfile);
            }

            Log.TraceEntryExit("StackController.LicenseRequest - exit: license response {0} ", licenseResponse);
            return licenseResponse;
        }

        /// <summary>
        /// Implements the StackError method of the IStackController interface.
        /// </summary>
        /// <param name="protocolStack">The protocol stack notifying the error.</param>
        /// <param name="sessionId">The name of the active session.</param>
        /// <param name="errorReason">Enumerated value describing the error.</param>
        /// <param name="errorMessage">Text description of the error.</param>
        public void StackErrorOccurred(string protocolStack, string sessionId, string errorReason, string errorMessage)
        {
            Log.TraceEntryExit("StackController.StackErrorOccurred - entry: reason:{0}, message:{1}, from:{2} ", errorReason, errorMessage, GetStackName(protocolStack));

            // Both values are written in one SetData call, and sessionId is not stored.
            List<DataEntry> data = new List<DataEntry>();
            data.Add(new DataEntry("Workstation.PortIcaError.Reason", errorReason));
            data.Add(new DataEntry("Workstation.PortIcaError.Message", errorMessage));

            this.WorkerStateCache.SetData(data);
            Log.TraceEntryExit("StackController.StackErrorOccurred - exit");
        }

        //// The following method is being suppressed for CA1031 because the code is specifically written to ignore the exception
        //// so as not to affect anything else going on.
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Do not want to propagate translation failures ")]

        /// <summary>
        /// Implements the UserChanged method of the IStackController interface.
        /// </summary>
        /// <param name="protocolStack">The protocol stack notifying the name change.</param>
        /// <param name="sessionId">The name of the active session.</param>
        /// <param name="userDomain">The new user domain.</param>
        /// <param name="userName">The new user name.</param>
        /// <returns>Session Id after the user has been changed.</returns>
        public string UserChanged(string protocolStack, string sessionId, string userDomain, string userName)
        {
            string stackName = GetStackName(protocolStack);
            Log.TraceEntryExit("=========>>>>> StackController.UserChanged - entry: stack {0}'s user has changed Session ID: {1}, userDomain: {2}, userName: {3}", GetStackName(protocolStack), sessionId, userDomain, userName);

            WorkerSession thisSession;
            WorkerSessionUser user = new WorkerSessionUser(userDomain, userName);
            string originalSession = null;

            //  update cross process cache with user's sid from win API
            lock (m_sessions)
            {
                // Neither the initial "0" nor an empty ID matches an ID of the form number:ticks.
                // The first user change after start-up, or after a session ends, therefore creates
                // a session.
                if (!m_sessions.TryGetValue(m_currentSessionId, out thisSession))
                {
                    thisSession = AddNewSession(stackName);
                    m_currentSessionId = thisSession.SessionId;

                    Log.TraceMsg("Created a new session {0} for user {1}\\{2}", m_currentSessionId, user.Domain, user.UserName);
                }
                else
                {
                    // If we have brokered a connection, we know the sid of who should be logged in on this session.  If the stack tells us
                    // that we don't match with the brokered user then delete this session and start over
                    string expectedSid = thisSession.BrokeringUserSid;
                    // The brokered user's SID takes precedence, and the previous user's SID is the
                    // fallback. With neither, the new user is simply stored on the existing
                    // session.
                    if (String.IsNullOrEmpty(expectedSid))
                    {
                        Log.TraceMsg("Brokering User not found, attempting to find the current session user");
                        if (thisSession.User != null)
                        {
                            expectedSid = thisSession.User.Sid;
                        }
                    }

                    if (!String.IsNullOrEmpty(expectedSid))
                    {
                        Log.TraceMsg("Expected/Current user is {0}", expectedSid);

                        // SIDs are compared case-insensitively. A different user means the old
                        // session and its state-cache entries are dropped rather than reused.
                        if (!expectedSid.Equals(user.Sid, StringComparison.OrdinalIgnoreCase))
                        {
                            Log.TraceMsg("We have an expected/current user but the new user is different, delete this session and create a new one");
                            originalSession = m_currentSessionId;
                            RemoveSession(m_currentSessionId, stackName);
                            m_currentSessionId = String.Empty;

                            thisSession = AddNewSession(stackName);
                            m_currentSessionId = thisSession.SessionId;
                            Log.TraceMsg("Existing user found but user doesn't match existing user. Removed old session {0} and created new session {1}", originalSession, m_currentSessionId);
                        }
                    }
                    else
                    {
                        Log.TraceMsg("We don't have an expecting/current user, storing new user {0}\\{1} to session {2}", user.Domain, user.UserName, m_currentSessionId);
                    }
                }

                // The new user replaces any previous one in every branch, including a session just
                // created.
                thisSession.User = user;
            }

            if (thisSession != null
                && thisSession.User != null)
            {
                string sessionUserSidKey = KeyName.SessionProperty(m_currentSessionId, "UserSid");

                if (!String.IsNullOrEmpty(thisSession.User.UserName))
                {
                    // Failures while getting or storing the SID are logged and swallowed, so the
                    // stack still receives the session ID.
                    try
                    {
                        if (!String.IsNullOrEmpty(thisSession.User.Sid))
                        {
                            this.WorkerStateCache.SetData(sessionUserSidKey, thisSession.User.Sid);
                        }
                        else
                        {
                            Log.TraceMsg("User sid is null/empty, failed to update worker state m_cache with the session user sid");
                        }
                    }
                    catch (Exception e)
                    {
                        Log.TraceErr("Cannot get SID for user, exception is {0}", e.ToString());
                    }
                }
            }

            Log.TraceEntryExit("StackController.UserChanged - exit");
            // The sessionId argument is not consulted. The returned ID is the one this controller
            // now tracks, and it differs from the caller's whenever a session was created or
            // replaced.
            return m_currentSessionId;
        }

        /// <summary>
        /// Implements the StackStateChanged method of the IStackController interface.
        /// </summary>
        /// <param name="protocolStack">The protocol stack notifying the state change.</param>
        /// <param name="sessionId">Not used.</param>
        /// <param name="newStackState">
        ///     The new state of the stack
        ///     Available
        ///     Listening
        ///     NotListening
        ///     Unavailable
        ///     Unknown
        /// </param>
        public void StackStateChanged(string protocolStack, string sessionId, string newStackState)
        {
            // Stays Unavailable when no active, non-faulted stack is Listening or NotListening.
            WorkerState thisWorkerState = WorkerState.Unavailable;
            ProtocolStackState newProtocolState;

            ProtocolStackMember protocol;
            if (m_protocolStacks.TryGetValue(protocolStack, out protocol))
            {
                Log.TraceEntryExit("=========>>>>> StackController.StackStateChanged - entry: stack {0}'s state is {1} - Session count : {2}", protocol.ProtocolStackName, newStackState, m_sessions.Count);
                try
                {
                    // The parse is case-insensitive, and any name outside ProtocolStackState
                    // becomes Unknown.
                    newProtocolState = (ProtocolStackState)Enum.Parse(typeof(ProtocolStackState), newStackState, true);
                }
                catch (ArgumentException)
                {
                    newProtocolState = ProtocolStackState.Unknown;
                }

                protocol.ProtocolsStackState = newProtocolState;

                // The worker state is derived from all usable stacks, not only the one that
                // reported. Listening, or NotListening with a session present, gives FullCapacity
                // and stops the scan. NotListening with no session gives Available, and any other
                // state keeps the value set by earlier stacks. Example: RDP NotListening with no
                // sessions and ICA Unavailable gives Available.
                foreach (ProtocolStackMember p in m_protocolStacks.Values)
                {
                    if (p.ProtocolActive && !p.PluginHasFaulted)
                    {
                        switch (p.ProtocolsStackState)
                        {
                            case ProtocolStackState.Listening:
                                thisWorkerState = WorkerState.FullCapacity;
                                break;
                            case ProtocolStackState.NotListening:
                                if (m_sessions.Count > 0)
                                {
                                    thisWorkerState = WorkerState.FullCapacity;
                                }
                                else
                                {
                                    thisWorkerState = WorkerState.Available;
                                }

                                break;
                        }

                        if (thisWorkerState == WorkerState.FullCapacity)
                        {
                            break;
                        }
                    }
                }

                Log.TraceMsg("Workstation state is now {0}", thisWorkerState);
                m_cache.SetData("Workstation.State", thisWorkerState);
            }
            else
            {
                Log.TraceMsg("Protocol token is invalid or protocol is not loaded {0}", protocolStack);
            }

            Log.TraceEntryExit("StackController.StackStateChanged - exit");
        }

        /// <summary>
        /// Implements the SessionStateChanged method of the IStackController interface.
        /// </summary>
        /// <param name="protocolStack">The protocol stack notifying the state change.</param>
        /// <param name="sessionId">The ID of the session whose state has changed.</param>
        /// <param name="newSessionState">The new state of the session - Additional enumerated values are:
        /// Available
        /// ConsoleLoggedIn
        /// </param>
        /// <returns>Current session ID</returns>
        public string SessionStateChanged(string protocolStack, string sessionId, string newSessionState)
        {
            Log.TraceEntryExit("=========>>>>> StackController.SessionStateChanged stack {0} - Session {1} - State {2}", protocolStack, sessionId, newSessionState.ToString());

            ProtocolStackMember protocol;
            List<DataEntry> updates;
            if (m_protocolStacks.TryGetValue(protocolStack, out protocol))
            {
                protocol.ProtocolsSessionState = ConvertSessionStateStringToEnum(newSessionState);
                // The whole update is built and written under the sessions lock, so every key uses
                // the same session ID.
                lock (m_sessions)
                {
                    updates = new List<DataEntry>();
                    if (protocol.ProtocolsSessionState == ProtocolSessionState.Active)
                    {
                        // Workstation.StateValues.Protocol names the stack only while its session
                        // is Active, and is blanked otherwise.
                        updates.Add(new DataEntry("Workstation.StateValues.Protocol", protocol.ProtocolStackName));
                    }
                    else
                    {
                        updates.Add(new DataEntry("Workstation.StateValues.Protocol", String.Empty));
                    }

                    // Available means the stack has no session. The tracked session and its cache
                    // entries are removed and the ID is cleared, so the next report that is not
                    // Unknown creates a new session.
                    if (protocol.ProtocolsSessionState == ProtocolSessionState.Available)
                    {
                        RemoveSession(m_currentSessionId, protocol.ProtocolStackName);
                        m_currentSessionId = String.Empty;
                    }
                    else
                    {
                        WorkerSession thisSession;

                        // Time to create a new session.
                        if (!m_sessions.TryGetValue(m_currentSessionId, out thisSession))
                        {
                            // An Unknown state never creates a session, and with no tracked
                            // session nothing but the protocol entry is written.
                            if (protocol.ProtocolsSessionState != ProtocolSessionState.Unknown)
                            {
                                thisSession = AddNewSession(protocol.ProtocolStackName);
                                m_currentSessionId = thisSession.SessionId;

                                // If we have some brokering properties then add them to the session created as long
                                // as it's not a console session
                                if (m_prepareBrokeredSessionData != null)
                                {
                                    // Brokering properties stored by StartListening are handed
                                    // over only once. A console logon leaves them waiting for the
                                    // next session that is not a console session.
                                    if (protocol.ProtocolsSessionState != ProtocolSessionState.ConsoleLoggedIn)
                                    {
                                        Log.TraceMsg("A non-console logged in session has appeared and we have brokering properties");
                                        thisSession.BrokeringData = m_prepareBrokeredSessionData;
                                        m_prepareBrokeredSessionData = null;

                                        Log.TraceMsg("Setting brokering user to {0} for session {1}", thisSession.BrokeringUserSid, m_currentSessionId);
                                    }
                                }
                            }
                        }

                        if (thisSession != null)
                        {
                            // The same state string is parsed again as WorkerSessionState, and a
                            // name that enum lacks becomes Unknown.
                            thisSession.State = ConvertProtocolToWorkerSessionState(newSessionState);

                            // Notify state manager of host session change
                            Log.TraceMsg("Session {1} on stack {0} has new state {2}", protocol.ProtocolStackName, m_currentSessionId, thisSession.State);
                            updates.Add(new DataEntry(KeyName.SessionProperty(m_currentSessionId, "State"), thisSession.State));
                            // LogonTime is the session's StartTime in ticks, the same value that
                            // forms the part of the session ID after the colon.
                            updates.Add(new DataEntry(KeyName.SessionProperty(m_currentSessionId, "LogonTime"), thisSession.StartTime.Ticks));

                            // If we have a session we keep the brokering session up to date
                            thisSession.FillInBrokeringSessionProperties(updates);

                            if (thisSession.State == WorkerSessionState.Active)
                            {
                                updates.Add(new DataEntry(KeyName.SessionProperty(m_currentSessionId, "Connection.Protocol"), protocol.ProtocolStackName));

                                // Implement a work around for naming inconsistencies between protocol and controller
                                List<string> unfoundPermittedKeys = new List<string>(m_validSessionMonitoringKeys);
                                // Only keys in m_validSessionMonitoringKeys are copied, and any
                                // other key from the stack is dropped.
                                foreach (Obrotro.Cds.ProtocolStack.MonitorInfoKeyValuePair sessionMonitor in protocol.ProtocolStack.GetSessionMonitoringInfo(m_currentSessionId))
                                {
                                    if (m_validSessionMonitoringKeys.Contains(sessionMonitor.Key))
                                    {
                                        unfoundPermittedKeys.Remove(sessionMonitor.Key);
                                        updates.Add(new DataEntry(KeyName.SessionProperty(m_currentSessionId, sessionMonitor.Key), sessionMonitor.Value));
                                    }
                                }

                                // Ensure missing items are reset to non stale values
                                foreach (String missingKey in unfoundPermittedKeys)
                                {
                                    // For example, if a stack reports only Client.Name, the other
                                    // five permitted keys are written as empty strings.
                                    updates.Add(new DataEntry(KeyName.SessionProperty(m_currentSessionId, missingKey), String.Empty));
                                }

                                string controllerSessionIdProperty = KeyName.SessionProperty(m_currentSessionId, "Brokering.ControllerSessionID");
                                try
                                {
                                    // GetData throws KeyNotFoundException when no controller
                                    // session ID was brokered. Only then is a random GUID written,
                                    // so an existing value is never replaced.
                                    this.WorkerStateCache.GetData(controllerSessionIdProperty);
                                }
                                catch (KeyNotFoundException) // We only want to create a dummy controller session ID if we haven't received one
                                {
                                    Log.TraceMsg("Creating dummy controller session ID for on-going session when agent started");
                                    updates.Add(new DataEntry(controllerSessionIdProperty, Guid.NewGuid().ToString()));
                                }
                            }
                        }
                    }

                    // Written as one batch, including the blanked protocol entry when the session
                    // has been removed.
                    m_cache.SetData(updates);
                }
            }

            Log.TraceEntryExit("StackController.SessionStateChanged - exit: sessionId {0}", m_currentSessionId);
            // Empty after an Available report, and otherwise the ID of the tracked session, which
            // may have just been created. An unregistered stack token changes nothing.
            return m_currentSessionId;
        }

        /// <summary>
        /// Convert the callers Protocol session state to a WorkerState enumeration.
        /// </summary>
        /// <param name="callersProtocolSessionState">The enquiring callers session state.</param>
        /// <returns>WorkerSessionState equivalent or Unknown.</returns>
        private static WorkerSessionState ConvertProtocolToWorkerSessionState(string callersProtocolSessionState)
        {
            WorkerSessionState callersState = WorkerSessionState.Unknown;
            if (callersProtocolSessionState != null)
            {
                try
                {
                    callersState = (WorkerSessionState)Enum.Parse(typeof(WorkerSessionState), callersProtocolSessionState, true);
                }
                catch (ArgumentException)
                {
                    callersState = WorkerSessionState.Unknown;
                }
            }

            return callersState;
        }

        /// <summary>
        /// Convert the sessions state reported in Protocol to for the ProtocolSessionState enumeration.
        /// </summary>
        /// <param name="callersProtocolSessionState">The enquiring callers session state.</param>
        /// <returns>ProtocolSessionState equivalent or Unknown.</returns>
        private static ProtocolSessionState ConvertSessionStateStringToEnum(string callersProtocolSessionState)
        {
            ProtocolSessionState callersState = ProtocolSessionState.Unknown;
            if (callersProtocolSessionState != null)
            {
                try
                {
                    callersState = (ProtocolSessionState)Enum.Parse(typeof(ProtocolSessionState), callersProtocolSessionState, true);
                }
                catch (ArgumentException)
                {
                    callersState = ProtocolSessionState.Unknown;
                }
            }

            return callersState;
        }

        /// <summary>
        /// Finds a stack name in the cache.
        /// </summary>
        /// <param name="protocolStack">The ID of the stack.</param>
        /// <returns>Name of the stack</returns>
        private string GetStackName(string protocolStack)
        {
            // Used for logging. An unregistered token yields UNKNOWN rather than an exception.
            string stackName = UnknownStackName;
            ProtocolStackMember thisProtocol;
            if (m_protocolStacks.TryGetValue(protocolStack, out thisProtocol))
            {
                stackName = thisProtocol.ProtocolStackName;
            }

            return stackName;
        }

        //// The following method is being suppressed for CA1031 because the code is specifically written to ignore the exception
        //// so as not to affect anything else going on.
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Do not want to propagate annoyance failures")]

        /// <summary>
        /// Make a request to show annoyance dialog.
        /// </summary>
        /// <param name="session">The session for which to show the annoyance dialog.</param>
        /// <param name="annoyanceProfile">The profile containing the annoyance information.</param>
        public void ShowAnnoyance(string session, string annoyanceProfile)
        {
            Log.TraceEntryExit("StackControl.ShowAnnoyance - entry, session = {0}, annoyanceProfile = {1}", session, annoyanceProfile);

            // Clean up any previous annoyance
            TidyUpOldAnnoyance();

            // If there is an annoyance profile to use, then we will create the annoyanceProfile and start the thread that will display it.
            if (!string.IsNullOrEmpty(annoyanceProfile))
            {
                try
                {
                    // Parsing or thread start-up failures are caught below and only logged, so the
                    // licensing call that triggered the reminder still returns normally.
                    m_annoyanceProfile = new AnnoyanceProfile(annoyanceProfile, false);
                    Log.TraceMsg("ShowAnnoyance - annoyance data is: {0}", m_annoyanceProfile);
                    Log.TraceMsg("ShowAnnoyance - window title is '{0}'", m_annoyanceProfile.WindowTitle);
                    Log.TraceMsg("ShowAnnoyance - window message is '{0}'", m_annoyanceProfile.Message);
                    // A profile that is neither shown at logon nor given an interval has nothing
                    // to display, so it is disposed and no thread is started.
                    if (!m_annoyanceProfile.IsLogOn && m_annoyanceProfile.Interval == 0)
                    {
                        TidyUpOldAnnoyance();
                        return;
                    }

                    // Only one reminder thread exists at a time, because any earlier one was
                    // joined by TidyUpOldAnnoyance above.
                    m_annoyanceThread = new Thread(AnnoyanceThreadBody);
                    m_annoyanceThread.Name = "AnnoyanceDisplay";
                    m_annoyanceThread.Start();
                }
                catch (Exception e)
                {
                    Log.TraceMsg("Failed during annoyance profile handling : {0}", e);
                }
            }
        }

        #region Annoyance Thread code.
        private void AnnoyanceThreadBody()
        {
            // The thread runs only while a profile is set. TidyUpOldAnnoyance ends it by clearing
            // the profile and signalling the event.
            while (m_annoyanceProfile != null)
            {
                // Only set this if we have an annoyance profile
                int eventInterval = Timeout.Infinite;
                lock (m_annoyanceLock)
                {
                    // The annoyance profile may have been deleted between the while test and us entering the m_annoyanceLock.
                    if (m_annoyanceProfile != null)
                    {
                        bool error = false;
                        bool complete = false;

                        // Do the annoyance stuff.
                        Log.TraceMsg("show annoyance dialog:");
                        Log.TraceMsg("Annoyance Window title is ", m_annoyanceProfile.WindowTitle);
                        Log.TraceMsg("Annoyance Window message is ", m_annoyanceProfile.Message);
                        try
                        {
                            // The reminder goes to the tracked session through the active stack,
                            // with a zero timeout.
                            m_activeProtocolStack.ProtocolStack.SendMessage(m_currentSessionId, m_annoyanceProfile.WindowTitle, m_annoyanceProfile.Message, "Information", new TimeSpan(0));
                        }
                        catch (System.TimeoutException)
                        {
                            Log.TraceErr("Timeout displaying annoyance message");
                            error = true;
                        }
                        catch (OperationFailedException fault)
                        {
                            Log.TraceErr("Error while displaying annoyance message {0}", fault.Message);
                            error = true;

                            FaultException<SendMessageError> msgBoxFault = fault.InnerException as FaultException<SendMessageError>;
                            // A session the stack does not treat as its own will not accept the
                            // message, so this reason ends the reminder rather than retrying every
                            // five seconds.
                            if (null != msgBoxFault && SendMessageError.ErrorReason.NotObrotroSessionID == msgBoxFault.Detail.Reason)
                            {
                                complete = true;
                            }
                        }

                        // Are we are periodic annoyance, or did we have an error
                        if (error)
                        {
                            // The messagebox promised us an error - try again in 5 seconds.
                            eventInterval = FailedAnnoyanceMessageRetryInterval;
                        }
                        else if (m_annoyanceProfile.IsPeriodic && m_annoyanceProfile.Interval > 0)
                        {
                            // The profile interval is passed straight to WaitOne, so it is in
                            // milliseconds. For example, an interval of 60000 repeats the message
                            // once a minute.
                            eventInterval = m_annoyanceProfile.Interval;
                        }
                        else
                        {
                            // We have nothing to do - we are finished.
                            complete = true;
                        }

                        if (complete)
                        {
                            // Completion covers a delivered one-shot message, a profile that is
                            // not periodic, and the not-our-session error. Clearing the profile
                            // here makes the while test fail.
                            m_annoyanceProfile.Dispose();
                            m_annoyanceProfile = null;
                        }
                    }
                }

                // Waits for the retry or periodic interval, or for a signal from
                // TidyUpOldAnnoyance, whichever comes first.
                if (m_annoyanceProfile != null)
                {
                    m_annoyanceThreadEvent.WaitOne(eventInterval, false);
                }
            }
        }

        private void TidyUpOldAnnoyance()
        {
            // The profile is cleared under the lock before the event is set, so the woken thread
            // finds no profile and leaves its loop instead of sending the message again. Join then
            // waits for any SendMessage already in progress to return.
            lock (m_annoyanceLock)
            {
                if (m_annoyanceProfile != null)
                {
                    m_annoyanceProfile.Dispose();
                    m_annoyanceProfile = null;
                }
            }

            if (m_annoyanceThread != null)
            {
                // Setting the event cuts short a pending retry or periodic wait, so Join does not
                // block for a whole interval.
                m_annoyanceThreadEvent.Set();
                m_annoyanceThread.Join();
                m_annoyanceThread = null;
            }
        }
        #endregion

        private WorkerSession AddNewSession(string stackName)
        {
            Log.TraceEntryExit("StackController.AddNewSession - entry");
            // The controller tracks at most one session. Every existing one is removed, together
            // with its state-cache entries, before the new one is added. The number before the
            // colon in the ID is always 0.
            WorkerSession newSession = CreateNewSession(0);

            if (m_sessions.Count > 0)
            {
                foreach (string id in m_sessions.Keys)
                {
                    RemoveSession(id, stackName);
                }
            }

            m_sessions.Add(newSession.SessionId, newSession);

            Log.TraceEntryExit("StackController.AddNewSession - exit");
            return newSession;
        }

        private WorkerSession CreateNewSession(int callersSessionId)
        {
            DateTime now = m_timerFactory.Now;
            // IDs take the form number:ticks. For example, 0 and a clock of 5000 ticks give
            // "0:5000", and GetSessionNumericId recovers the 0.
            string id = string.Format(CultureInfo.InvariantCulture, "{0}:{1}", callersSessionId, now.Ticks);
            Log.TraceMsg("Session {0} Created", id);
            return new WorkerSession(id, now, m_cache.EventLogManager);
        }

        private void RemoveSession(string removeSessionId, string stackName)
        {
            Log.TraceEntryExit("StackController.RemoveSession - entry: sessionId {0} - Stack {1}", removeSessionId, stackName);
            // An empty ID is ignored, so callers can pass m_currentSessionId after it has been
            // cleared.
            if (!string.IsNullOrEmpty(removeSessionId))
            {
                try
                {
                    WorkerSession sessionToDispose;
                    if (m_sessions.TryGetValue(removeSessionId, out sessionToDispose))
                    {
                        // Removed from the map before Dispose, so the dictionary never holds a
                        // disposed session.
                        m_sessions.Remove(removeSessionId);
                        m_ticketCredentials.Remove(removeSessionId);
                        sessionToDispose.Dispose();
                    }
                }
                catch (KeyNotFoundException)
                {
                }

                // State-cache entries are deleted even when the ID is no longer in the map.
                RemoveSessionFromStateCache(removeSessionId, stackName);
            }

            Log.TraceEntryExit("StackController.RemoveSession - exit");
        }

        private void RemoveSessionFromStateCache(string callersSessionId, string stackName)
        {
            Log.TraceEntryExit("StackController.RemoveSessionFromStateCache - entry: stack {0}'s user has changed", stackName);

            // Session "0:5000" is held under the key "Session.0:5000".
            string sessionKeyName = string.Format(CultureInfo.InvariantCulture, "{0}.{1}", "Session", callersSessionId);

            try
            {
                // If DeleteData throws KeyNotFoundException, the exception is swallowed and the
                // cached policy configuration is left in place.
                m_cache.DeleteData(sessionKeyName);
                Log.TraceMsg("Session {1} on stack {0} has been removed", stackName, callersSessionId);

                // Remove the cached policy config for this session
                m_cache.ClearPolicyConfiguration(callersSessionId);
            }
            catch (KeyNotFoundException)
            {
            }
        }

        /////////////////////////////////////////////////////////////////////////////
        //// Pluggable stack logic

        /// <summary>
        /// Load and register protocols pluggable stacks.
        /// </summary>
        private void LoadProtocols()
        {
            Log.TraceEntryExit("Loading protocols from the registry.");

            // A null list means no alternate protocols are loaded, while RDP and ICA are loaded as
            // active. A non-null list that omits RDP or ICA still loads it, but as inactive.
            ReadOnlyCollection<string> installedProtocols = m_cache.GetInstalledProtocols;

            // Order is RDP, then every other installed protocol, then ICA. A failure loading RDP
            // or ICA propagates out of Initialize, while an alternate protocol fails on its own.
            LoadRdpProtocol(installedProtocols);
            LoadAlternateProtocols(installedProtocols);
            LoadIcaProtocol(installedProtocols);

            Log.TraceEntryExit("Exit: count of Protocols loaded: {0}", m_protocolLoadCount);
        }

        private void LoadIcaProtocol(ReadOnlyCollection<string> installedProtocols)
        {
            Log.TraceEntryExit("LoadIcaProtocol - entry");

            const string IcaToken = "ICA";

            // Skipped when the token is already registered, so a loaded stack is never replaced
            // here.
            if (!m_protocolStacks.ContainsKey(IcaToken))
            {
                bool active = true;

                if (installedProtocols != null)
                {
                    if (!installedProtocols.Contains(IcaToken))
                    {
                        active = false;
                    }
                }

                // The Portica controller is created and kept for SetConfiguration and Dispose even
                // when ICA is not installed. It is only marked inactive then.
                m_porticaStackController = new PorticaStackController(this, m_cache.EventLogManager);
                AddStackInstance(IcaToken, m_porticaStackController, active);
            }

            Log.TraceEntryExit("LoadIcaProtocol - exit");
        }

        private void LoadRdpProtocol(ReadOnlyCollection<string> installedProtocols)
        {
            Log.TraceEntryExit("LoadRdpProtocol - entry");

            const string RdpToken = "RDP";

            if (!m_protocolStacks.ContainsKey(RdpToken))
            {
                string path = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                bool active = true;

                if (installedProtocols != null)
                {
                    if (!installedProtocols.Contains(RdpToken))
                    {
                        active = false;
                    }
                }

                // The RDP plug-in is loaded from the directory of the executing assembly.
                IProtocolStack rdpPlugin = LoadProtocolAssembly(RdpToken, path + "\\RdpPlugIn.dll");
                AddStackInstance(RdpToken, rdpPlugin, active);
            }

            Log.TraceEntryExit("LoadRdpProtocol - exit");
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "A failure to load an alternate protocol is not to stop brokered ICA or RDP connections by design")]
        private void LoadAlternateProtocols(ReadOnlyCollection<string> installedProtocols)
        {
            Log.TraceEntryExit("LoadAlternateProtocols - entry");

            const string IcaToken = "ICA";
            const string RdpToken = "RDP";

            if (installedProtocols != null)
            {
                foreach (string protocolName in installedProtocols)
                {
                    Log.TraceEntryExit("Loading protocol '{0}'", protocolName);
                    // Tokens are compared case-sensitively here and in the map, while
                    // ActivateProtocol upper-cases its argument. Only upper-case tokens can
                    // therefore be activated later.
                    if (!m_protocolStacks.ContainsKey(protocolName) && protocolName != IcaToken && protocolName != RdpToken)
                    {
                        try
                        {
                            IProtocolStack altProtocol = LoadProtocolAssembly(protocolName, m_cache.GetProtocolAssemblyFile(protocolName));
                            AddStackInstance(protocolName, altProtocol, true);
                        }
                        catch (Exception)
                        {
                            // Any load or initialization failure is logged and the protocol is
                            // skipped, so the remaining protocols still load.
                            Log.TraceMsg("The protocol {0} failed to load.", protocolName);
                        }
                    }
                }
            }

            Log.TraceEntryExit("LoadAlternateProtocols - exit");
        }

        private static IProtocolStack LoadProtocolAssembly(string protocolName, string assemblyFileSpec)
        {
            Log.TraceEntryExit("LoadProtocolAssembly - entry");

            IProtocolStack protocolStackInstance = null;

            if (string.IsNullOrEmpty(protocolName))
            {
                Log.TraceErr("Failed to load assembly, protocolName is null or empty");
                throw new ArgumentNullException("protocolName");
            }

            if (string.IsNullOrEmpty(assemblyFileSpec))
            {
                Log.TraceErr("Failed to load assembly, assemblyFileSpec is null or empty");
                throw new ArgumentNullException("assemblyFileSpec");
            }

            Log.TraceMsg("Loading assembly file '{0}' for plugin '{1}'", assemblyFileSpec, protocolName);

            try
            {
                Assembly plugInAssembly = Assembly.LoadFrom(assemblyFileSpec);

                Type[] paramTypes = { typeof(string), typeof(string) };

                // GetTypes throws ReflectionTypeLoadException when any type fails to load. Its
                // loader exceptions are logged below before the exception is rethrown.
                Type[] plugInTypes = plugInAssembly.GetTypes();

                foreach (Type pluginClass in plugInTypes)
                {
                    // The entry point is the first type, in GetTypes order, with a public static
                    // ProtocolStart(string, string).
                    MethodInfo protocolStartMethod = pluginClass.GetMethod("ProtocolStart", BindingFlags.Static | BindingFlags.Public, null, paramTypes, null);
                    if (null != protocolStartMethod)
                    {
                        try
                        {
                            Log.TraceMsg("Invoking Third Party Protocol ProtocolStart method");
                            // The first argument is the stack-manager pipe address. The second is
                            // a per-protocol pipe address formed by appending the protocol name,
                            // and the client created below connects to that same address.
                            bool initialized = (bool)protocolStartMethod.Invoke(null, new object[] { "net.pipe://localhost/ObrotroIStackManagerEndPoint", "net.pipe://localhost/ObrotroProtocolEndPoint" + protocolName });
                            // A false result, like finding no ProtocolStart, leaves the instance
                            // null, and AddStackInstance then throws ArgumentNullException.
                            if (initialized)
                            {
                                protocolStackInstance = new ProtocolStackClient(new NetNamedPipeBinding(), new EndpointAddress("net.pipe://localhost/ObrotroProtocolEndPoint" + protocolName));
                                Log.TraceMsg("Third Party Protocol {0} loaded and started", protocolName);
                            }

                            // Only the first ProtocolStart found is invoked, whether or not it
                            // returned true.
                            break;
                        }
                        catch (Exception e)
                        {
                            Log.TraceMsg("Failed to Invoke ProtocolStart static method: {0}", e);
                            throw;
                        }
                    }
                }
            }
            catch (ReflectionTypeLoadException typeLoadException)
            {
                Exception[] loaderExceptions = typeLoadException.LoaderExceptions;
                foreach (Exception e in loaderExceptions)
                {
                    Log.TraceMsg("Loader Exception: {0}", e.Message);
                }

                throw;
            }
            catch (Exception e)
            {
                Log.TraceMsg("Failed to load assembly: {0} in {1}: {2}", protocolName, assemblyFileSpec, e);
                throw;
            }

            return protocolStackInstance;
        }

        private void AddStackInstance(string protocolName, IProtocolStack protocolStackInstance, bool makeProtocolActive)
        {
            ProtocolStackMember newProtocol = null;

            Log.TraceEntryExit("AddStackInstance - entry");
            if (!string.IsNullOrEmpty(protocolName) && protocolStackInstance != null)
            {
                Log.TraceMsg("AddStackInstance: Adding Plugin {0} to protocol list", protocolStackInstance);

                newProtocol = new ProtocolStackMember();
                newProtocol.ProtocolStack = protocolStackInstance;
                newProtocol.ProtocolStackToken = protocolName;
                newProtocol.ProtocolActive = makeProtocolActive;

                // Registered before Initialize, so a stack calling back during Initialize is found
                // by its token. An existing entry for the same token is replaced.
                m_protocolStacks[protocolName] = newProtocol;
                try
                {
                    protocolStackInstance.Initialize(protocolName);

                    newProtocol.ProtocolStackName = protocolStackInstance.GetStackName();
                    newProtocol.ProtocolStackVersion = protocolStackInstance.GetStackVersion();

                    // Counts only stacks whose Initialize, name and version calls all succeeded,
                    // and the count is only logged.
                    m_protocolLoadCount++;
                    Log.TraceMsg("Plugin named {0} loaded successfully: version {1}", newProtocol.ProtocolStackName, newProtocol.ProtocolStackVersion);
                }
                catch (FaultException<ProtocolStackFault> stackFaultException)
                {
                    // A ProtocolStackFault unregisters the stack and is rethrown as
                    // OperationFailedException carrying the fault's message and reason.
                    m_protocolStacks.Remove(protocolName);
                    Log.TraceMsg("Plugin named {0} obrotro.cds.protocolstack.ProtocolStackFault {1} - {2}", protocolName, stackFaultException.Detail.Message, stackFaultException.Detail.Reason);
                    throw new OperationFailedException("ProtocolStackFault  " + stackFaultException.Detail.Message + " : " + stackFaultException.Detail.Reason);
                }
                catch (Exception otherException)
                {
                    Log.TraceMsg("Plugin {0} threw exception. - {1}, {2}", protocolName, otherException.GetType().ToString(), otherException);
                    throw;
                }
            }
            else
            {
                Log.TraceMsg("Failed to load assembly, no assemble filespec found: {0}", protocolName);

                // A missing name is reported first, then a missing stack instance.
                if (string.IsNullOrEmpty(protocolName))
                {
                    throw new ArgumentNullException("protocolName");
                }
                else
                {
                    throw new ArgumentNullException("protocolStackInstance");
                }
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Do not stop the VDA for any possible exception in UnloadProtocols")]
        private void UnloadProtocols()
        {
            Log.TraceEntryExit("Unloading protocols entry.");

            if (m_protocolStacks != null)
            {
                foreach (ProtocolStackMember member in m_protocolStacks.Values)
                {
                    try
                    {
                        // Each stack is uninitialized separately, so one failure does not prevent
                        // the others. The map is cleared afterwards in either case.
                        member.ProtocolStack.Uninitialize();
                    }
                    catch (Exception e)
                    {
                        Log.TraceMsg("The stack {0} failed to Uninitialize - {1}", member.ProtocolStackName, e);
                    }
                }

                m_protocolStacks.Clear();
            }

            Log.TraceEntryExit("Unloading protocols exit.");
        }

        /// <summary>
        /// Ask the active pluggable protocol stack to start listening
        /// for a connection from the session whose launchToken is provided.
        /// </summary>
        /// <param name="launchToken">The session launchToken for which
        /// to listen.</param>
        /// <param name="timeout">The maximum amount of time to wait for listening to commence.</param>
        /// <param name="sessionProperties">Session properties to apply to session.</param>
        /// <returns>Protocol transport description.</returns>
        public ProtocolConnectionDetails StartListening(string launchToken, TimeSpan timeout, IList<KeyValuePair<string, string>> sessionProperties)
        {
            Log.TraceEntryExit("StackController.StartListening - entry");

            ProtocolConnectionDetails connectionDetails = null;

            // Requires an active stack selected by ActivateProtocol, and throws
            // OperationFailedException otherwise.
            if (m_activeProtocolStack != null)
            {
                // We need to store session properties only until we receive the first LoadCompleted event for our
                // home session
                WorkerSession currentSession;
                lock (m_sessions)
                {
                    // If a session is already tracked, its brokering properties are replaced now,
                    // unless the new ones are null, and pushed to the state cache at once.
                    if (m_sessions.TryGetValue(m_currentSessionId, out currentSession))
                    {
                        if (sessionProperties != null)
                        {
                            currentSession.BrokeringData = sessionProperties;

                            Log.TraceMsg("Found an existing session, setting brokering user to {0}", currentSession.BrokeringUserSid);
                        }
                    }
                }

                if (currentSession != null)
                {
                    IList<DataEntry> sessionProps = new List<DataEntry>();
                    currentSession.FillInBrokeringSessionProperties(sessionProps);
                    this.WorkerStateCache.SetData(sessionProps);
                }
                else
                {
                    // With no tracked session, the properties, possibly null, are held until
                    // SessionStateChanged creates a session that is not a console session.
                    // StopListening discards them.
                    m_prepareBrokeredSessionData = sessionProperties;
                }

                try
                {
                    // Every stack failure leaves as OperationFailedException, with a
                    // ProtocolStackFault's message and reason folded into the text.
                    connectionDetails = m_activeProtocolStack.ProtocolStack.PrepareForConnection(launchToken, timeout);
                    // Remembered on the stack member only after PrepareForConnection returns.
                    m_activeProtocolStack.StackConnectionDetails = connectionDetails;
                }
                catch (FaultException<ProtocolStackFault> stackFaultException)
                {
                    Log.TraceMsg("Plugin named {0} obrotro.cds.protocolstack.ProtocolStackFault {1} - {2}", m_activeProtocolStack.ProtocolStackName, stackFaultException.Detail.Message, stackFaultException.Detail.Reason);
                    throw new OperationFailedException("ProtocolStackFault  " + stackFaultException.Detail.Message + " : " + stackFaultException.Detail.Reason);
                }
                catch (Exception e)
                {
                    Log.TraceMsg("Plugin {0} Threw Exception. - {1}", m_activeProtocolStack.ProtocolStackName, e);
                    throw new OperationFailedException(e.Message, e);
                }
            }
            else
            {
                throw new OperationFailedException("No active protocol defined");
            }

            Log.TraceEntryExit("StackController.StartListening - exit");
            return connectionDetails;
        }

        /// <summary>
        /// Stops listening.
        /// </summary>
        /// <param name="launchToken">The launch Ref.</param>
        public void StopListening(string launchToken)
        {
            Log.TraceEntryExit("StackController.StopListening - entry");

            // Pending brokering properties are discarded first, even when there is no active stack
            // and the call then throws.
            m_prepareBrokeredSessionData = null;

            if (m_activeProtocolStack != null)
            {
                try
                {
                    m_activeProtocolStack.ProtocolStack.CancelPrepareForConnection(launchToken);
                }
                catch (FaultException<ProtocolStackFault> stackFaultException)
                {
                    Log.TraceMsg("Plugin named {0} obrotro.cds.protocolstack.ProtocolStackFault {1} - {2}", m_activeProtocolStack.ProtocolStackName, stackFaultException.Detail.Message, stackFaultException.Detail.Reason);
                    throw new OperationFailedException("ProtocolStackFault  " + stackFaultException.Detail.Message + " : " + stackFaultException.Detail.Reason);
                }
                catch (Exception e)
                {
                    Log.TraceMsg("Plugin {0} Threw Exception. - {1}", m_activeProtocolStack.ProtocolStackName, e);
                    throw new OperationFailedException(e.Message, e);
                }
            }
            else
            {
                throw new OperationFailedException("No active protocol defined");
            }

            Log.TraceEntryExit("StackController.StopListening - exit");
        }

        /// <summary>
        /// Disconnects the session.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="timeout">The timeout.</param>
        public void Disconnect(string session, TimeSpan timeout)
        {
            // Same contract as LogOff and SendMessage: an active stack is required, and every
            // failure is reported as OperationFailedException.
            if (m_activeProtocolStack != null)
            {
                try
                {
                    m_activeProtocolStack.ProtocolStack.Disconnect(session, timeout);
                }
                catch (FaultException<ProtocolStackFault> stackFaultException)
                {
                    Log.TraceMsg("Plugin named {0} obrotro.cds.protocolstack.ProtocolStackFault {1} - {2}", m_activeProtocolStack.ProtocolStackName, stackFaultException.Detail.Message, stackFaultException.Detail.Reason);
                    throw new OperationFailedException("ProtocolStackFault  " + stackFaultException.Detail.Message + " : " + stackFaultException.Detail.Reason);
                }
                catch (Exception e)
                {
                    Log.TraceMsg("Plugin {0} Threw Exception. - {1}", m_activeProtocolStack.ProtocolStackName, e);
                    throw new OperationFailedException(e.Message, e);
                }
            }
            else
            {
                throw new OperationFailedException("No active protocol defined");
            }
        }

        /// <summary>
        /// Disconnects the session via all of the stacks, no exceptions allowed as we do this in worker process shutdown.
        /// </summary>
        /// <param name="timeout">The timeout.</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Do not stop the VDA for any possible exception in DisconnectAll")]
        public void DisconnectAll(TimeSpan timeout)
        {
            // We have to do it for each present session for each available stack.
            foreach (KeyValuePair<string, ProtocolStackMember> stack in m_protocolStacks)
            {
                // Every tracked session is disconnected through every loaded stack, active or not.
                // Each failure is only logged, so shutdown continues.
                foreach (WorkerSession session in m_sessions.Values)
                {
                    try
                    {
                        m_protocolStacks[stack.Key].ProtocolStack.Disconnect(session.SessionId, timeout);
                    }
                    catch (FaultException<ProtocolStackFault> stackFaultException)
                    {
                        Log.TraceMsg("Plugin named {0} obrotro.cds.protocolstack.ProtocolStackFault {1} - {2}", m_protocolStacks[stack.Key].ProtocolStackName, stackFaultException.Detail.Message, stackFaultException.Detail.Reason); //// We are shutting down on all errors.
                    }
                    catch (Exception e)
                    {
                        Log.TraceMsg("Plugin {0} Threw Exception. - {1}", m_protocolStacks[stack.Key].ProtocolStackName, e); ////We are shutting down, on all errors.
                    }
                }
            }
        }

        /// <summary>
        /// Logs off the session.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="timeout">The timeout.</param>
        public void LogOff(string session, TimeSpan timeout)
        {
            if (m_activeProtocolStack != null)
            {
                try
                {
                    m_activeProtocolStack.ProtocolStack.LogOff(session, timeout);
                }
                catch (FaultException<ProtocolStackFault> stackFaultException)
                {
                    Log.TraceMsg("Plugin named {0} obrotro.cds.protocolstack.ProtocolStackFault {1} - {2}", m_activeProtocolStack.ProtocolStackName, stackFaultException.Detail.Message, stackFaultException.Detail.Reason);
                    throw new OperationFailedException("ProtocolStackFault  " + stackFaultException.Detail.Message + " : " + stackFaultException.Detail.Reason);
                }
                catch (Exception e)
                {
                    Log.TraceMsg("Plugin {0} Threw Exception. - {1}", m_activeProtocolStack.ProtocolStackName, e);
                    throw new OperationFailedException(e.Message, e);
                }
            }
            else
            {
                throw new OperationFailedException("No active protocol defined");
            }
        }

        /// <summary>
        /// Sends a message to a client.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="title">The title.</param>
        /// <param name="text">The message text.</param>
        /// <param name="style">The message style.</param>
        /// <param name="timeout">The timeout.</param>
        public void SendMessage(string session, string title, string text, Obrotro.Cds.Protocol.Worker.MessageStyle style, TimeSpan timeout)
        {
            if (m_activeProtocolStack != null)
            {
                try
                {
                    // The style travels as its enum name, and the reminder thread sends the
                    // literal Information the same way.
                    m_activeProtocolStack.ProtocolStack.SendMessage(session, title, text, style.ToString(), timeout);
                }
                catch (FaultException<ProtocolStackFault> stackFaultException)
                {
                    Log.TraceMsg("Plugin named {0} obrotro.cds.protocolstack.ProtocolStackFault {1} - {2}", m_activeProtocolStack.ProtocolStackName, stackFaultException.Detail.Message, stackFaultException.Detail.Reason);
                    throw new OperationFailedException("ProtocolStackFault  " + stackFaultException.Detail.Message + " : " + stackFaultException.Detail.Reason);
                }
                catch (Exception e)
                {
                    Log.TraceMsg("Plugin {0} threw exception. - {1}", m_activeProtocolStack.ProtocolStackName, e);
                    throw new OperationFailedException(e.Message, e);
                }
            }
            else
            {
                throw new OperationFailedException("No active protocol defined");
            }
        }

        public Credentials GetTicketCredentials(string session)
        {
            Credentials credentials;
            return m_ticketCredentials.TryGetValue(session, out credentials) ? credentials : null;
        }

        public void SetConfiguration(string configuration)
        {
            // m_porticaStackController is assigned by LoadIcaProtocol, so this requires Initialize
            // to have run.
            m_porticaStackController.SetConfiguration(configuration);
        }

        #region Public properties

        /// <summary>
        /// Gets the WorkerStateCache.
        /// </summary>
        public IWorkerStateCache WorkerStateCache
        {
            get
            {
                return m_cache;
            }
        }

        /// <summary>
        /// Gets the Sessions.
        /// </summary>
        public IDictionary<string, WorkerSession> Sessions
        {
            get
            {
                // Returns the live dictionary, not a copy. This class locks on that same object
                // when it changes it.
                return m_sessions;
            }
        }
        #endregion

        #region Activate Protocol
        /// <summary>
        /// Validates that a protocol and a session are valid.
        /// </summary>
        /// <param name="activateThisProtocol">The protocol to check.</param>
        /// <param name="sessionId">The session to check.</param>
        /// <exception cref="OperationFailedException" ></exception>
        public void ActivateProtocol(string activateThisProtocol, string sessionId)
        {
            Log.TraceEntryExit("StackController.ActivateProtocol - entry activateThisProtocol = {0}, sessionId = {1}", activateThisProtocol, sessionId);
            string error = string.Empty;
            ProtocolStackMember newProtocol;
            // Upper-cased before lookup, so "rdp" finds the "RDP" entry.
            if (m_protocolStacks.TryGetValue(activateThisProtocol.ToUpperInvariant(), out newProtocol))
            {
                if (newProtocol.ProtocolActive && !newProtocol.PluginHasFaulted)
                {
                    // To be chosen, a stack must be active, not faulted, and in a known state
                    // other than Unavailable.
                    if (newProtocol.ProtocolsStackState != ProtocolStackState.Unavailable && newProtocol.ProtocolsStackState != ProtocolStackState.Unknown)
                    {
                        m_activeProtocolStack = newProtocol;
                    }
                    else
                    {
                        error = " is not available";
                    }
                }
                else
                {
                    error = " is loaded but not active";
                }
            }
            else
            {
                error = " has not been loaded";
            }

            if (error.Length > 0)
            {
                // Any failure clears the active stack. Later StartListening, Disconnect, LogOff
                // and SendMessage calls then fail with "No active protocol defined" until an
                // activation succeeds.
                m_activeProtocolStack = null;
                Log.TraceMsg(error);
                throw new OperationFailedException("Failed to activate protocol: " + activateThisProtocol + " / " + error);
            }

            Log.TraceEntryExit("StackController.ActivateProtocol - exit");
        }

        /// <summary>
        /// Stores the user as an identity.
        /// </summary>
        /// <param name="systemSessionId">The session to save with.</param>
        /// <param name="userIdentity">The user identity.</param>
        /// <returns>Success or failure.</returns>
        public bool StoreSessionUserIdentity(uint systemSessionId, System.Security.Principal.IIdentity userIdentity)
        {
            Log.TraceEntryExit("StackController.StoreSessionUserIdentity- entry System session Id {0}", systemSessionId);

            if (userIdentity == null)
            {
                throw new ArgumentNullException("userIdentity");
            }

            bool transferSucceeded = false;
            lock (m_sessions)
            {
                // The identity is stored against the tracked session, not against systemSessionId,
                // which is only logged. With no tracked session nothing is stored and false is
                // returned.
                if (m_sessions.ContainsKey(m_currentSessionId))
                {
                    this.WorkerStateCache.SetData(KeyName.SessionProperty(m_currentSessionId, "ImpersonationID"), userIdentity);

                    transferSucceeded = true;
                }
                else
                {
                    Log.TraceMsg("Received session user token but there are no current sessions");
                }
            }

            return transferSucceeded;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "This may be useful in future versions where support for multiple sessions is needed")]
        internal static uint GetSessionNumericId(string sessionId)
        {
            // Takes the number before the first colon, so "0:5000" gives 0 and "7" gives 7. A
            // colon at index 0 is not treated as a separator, so ":5000" is parsed whole and
            // Convert.ToUInt32 throws. It also throws for text that is not a non-negative 32-bit
            // number.
            int separator = sessionId.IndexOf(':');
            string number = sessionId;
            if (separator > 0)
            {
                number = sessionId.Substring(0, separator);
            }

            return Convert.ToUInt32(number, CultureInfo.InvariantCulture);
        }
        #endregion

        #region Terminal Service Session change hook
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Do not stop the VDA for any failure when notifying alternate protocols of a session change.")]
        public void NotifyTerminalServiceSessionChange(SessionChangeDescription change)
        {
            // Only logoff is acted on, and every other reason is ignored.
            switch (change.Reason)
            {
                // We are interested to know when somebody may have interfered with our sessions.
                case SessionChangeReason.SessionLogoff:

                    // Remove our records of timings and active controller session.
                    if (m_activeProtocolStack != null && m_activeProtocolStack.ProtocolsStackState == ProtocolStackState.Unavailable && m_currentSessionId != null)
                    {
                        // The tracked session is dropped only while the active stack reports
                        // Unavailable.
                        lock (m_sessions)
                        {
                            RemoveSession(m_currentSessionId, m_activeProtocolStack.ProtocolStackName);
                            m_currentSessionId = String.Empty;
                        }
                    }

                    // Alert all protocols that the session disappeared.
                    foreach (ProtocolStackMember member in m_protocolStacks.Values)
                    {
                        try
                        {
                            // Every loaded stack is told, active or not, with the Windows session
                            // number. One stack's failure does not stop the rest.
                            member.ProtocolStack.NotifyDetectedLogOff(change.SessionId);
                        }
                        catch (Exception e)
                        {
                            Log.TraceMsg("Failure in NotifyTerminalServiceSessionChange for stack {0} - {1}", member.ProtocolStackName, e);
                        }
                    }
                    
                    break;
            }
        }
        #endregion
                    
        #region Implementation of IDisposable
        /// <summary>
        /// Finalizes an instance of the <see cref="StackController" /> class.
        /// This destructor will run only if the Dispose method does not get called.
        /// It gives your base class the opportunity to finalize.
        /// </summary>
        ~StackController()
        {
            // Do not re-create Dispose code here.
            Dispose(false);
        }

        /// <summary>
        /// Implements the Dispose method of the IDisposable interface.
        /// </summary>
        public void Dispose()
        {
            // Dispose of unmanaged resources.
            Dispose(true);

            // And suppress Finalization by the garbage collector.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose the object instance
        /// </summary>
        /// <param name="disposing"><c>true</c> if disposing objects.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Only managed cleanup happens here, and the finalizer path does nothing. Loaded
            // stacks are uninitialized only by Uninitialize, and of the stacks only the Portica
            // controller is disposed.
            if (disposing)
            {
                // Dispose managed resources here.
                if (m_annoyanceThreadEvent != null)
                {
                    // The reminder thread is stopped before the event it waits on is closed.
                    TidyUpOldAnnoyance();
                    m_annoyanceThreadEvent.Close();
                    m_annoyanceThreadEvent = null;
                }

                if (m_annoyanceProfile != null)
                {
                    m_annoyanceProfile.Dispose();
                    m_annoyanceProfile = null;
                }

                if (m_porticaStackController != null)
                {
                    m_porticaStackController.Dispose();
                    m_porticaStackController = null;
                }
            }
        }
        #endregion
    }
}
