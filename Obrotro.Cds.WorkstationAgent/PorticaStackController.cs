/*
 * Adapts a stack service reached over a WCF duplex channel to the stack manager. Callbacks from
 * the service (state, user, errors, licence, policy, prelogon) go to IStackManager tagged with the
 * stack token and the current session id, and stack manager commands (prepare, disconnect, log
 * off, message, configuration) become calls on the channel proxy. The nested PicaStackConnection
 * owns the channel and a background thread that opens it, pulls the service's current state and
 * user, then sleeps until the channel closes and tries again, waiting ReconnectionInterval after
 * each failed attempt. Initialize must run before any member that uses the proxy, and Uninitialize
 * or Dispose stops that thread. m_currentSessionId and m_disconnectedEvent carry state between
 * calls, and most failures leave as FaultException<ProtocolStackFault>.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.ServiceModel;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.XPath;

using Obrotro.Cds.CdsUtilities;

using Obrotro.Cds.CdsUtilities.EventLogManagement;
using static Obrotro.Cds.CdsUtilities.NTEventLog;

using Obrotro.Cds.StackCommon;

using Obrotro.Cds.StackManager;

using Obrotro.Portica.Sdk;

using Obrotro.Cds.ProtocolStack;


namespace Obrotro.Cds.WorkstationAgent
{
    /// <summary>
    /// Reentrant lets the service's callbacks into this instance run while one of this instance's
    /// own calls to the service is still outstanding on the same duplex channel.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Reentrant)]
    public class PorticaStackController : IStackControlCallback, IProtocolStack, IPorticaStackOnly, IDisposable
    {
        /// <summary>
        /// Milliseconds the connection thread waits after a failed attempt before trying again;
        /// after a lost connection it retries at once instead.
        /// </summary>
        private const int ReconnectionInterval = 10000;

        /// <summary>
        /// Serves as the stack token until Initialize replaces it, and is always the value
        /// GetStackName returns.
        /// </summary>
        public const String CommsStackId = "ICA";

        /// <summary>
        /// Namespace URI bound to PorticaPrefix in GetSessionMonitoringInfo, so XPath steps match
        /// only elements in this namespace.
        /// </summary>
        public const String PorticaNamespace = "Portica.xsd";

        /// <summary>
        /// Prefix that GetXmlValueByThePath inserts before every step of a path.
        /// </summary>
        public const String PorticaPrefix = "pica";
        /// <summary>
        /// Created in the constructor but not opened until Initialize; Dispose disposes it and sets
        /// it to null.
        /// </summary>
        private IDuplexStackConnection<IStackControl, IStackControlCallback> m_picaConnection;
        private const string IcaServer = "localhost";

        // Event to signify portica has gracefully disconnected the ica session
        private ManualResetEvent m_disconnectedEvent;

        /// <summary>
        /// Starts as "0" and is replaced by each return value of SessionStateChanged; every stack
        /// manager call passes the current value.
        /// </summary>
        private string m_currentSessionId;
        private IStackManager m_stackManager;
        /// <summary>
        /// Holds CommsStackId until Initialize stores the token it is given.
        /// </summary>
        private string m_protocolStackToken;
        /// <summary>
        /// Replaced by a new GUID string on each PrepareForConnection and handed out as that call's
        /// Token.
        /// </summary>
        private string m_localConnectionToken;
        /// <summary>
        /// A single array instance that every ProtocolIPPortDetails built in PrepareForConnection
        /// shares.
        /// </summary>
        private int[] m_icaPortList;
        /// <summary>
        /// IPv4 addresses of this machine, read once at construction.
        /// </summary>
        private readonly List<string> m_icaIpAddresses;
        /// <summary>
        /// String form of the last stack state; stays "Unknown" until the first NotifyNewState
        /// converts one.
        /// </summary>
        private string m_currentStackState = "Unknown";
        /// <summary>
        /// Eight hex digits from the last PresentPrelogonData that carried client data; while null,
        /// GetSessionMonitoringInfo leaves out both hardware-id entries.
        /// </summary>
        private string m_clientHardwareId;

        /// <summary>
        /// Keep track of the stack version
        /// </summary>
        private const String StackVersion = "4.0";

        /// <summary>
        /// const for use when we don't know the type of exception as a string
        /// used when filling in the ica protocol stack fault
        /// </summary>
        const string ExceptionTypeUnknown = "UNKNOWN";

        /// <summary>
        /// Opens no connection. The DNS lookup in BuildIcaIPAddressList runs here, so a failure to
        /// resolve the local host surfaces from the constructor.
        /// </summary>
        public PorticaStackController(IStackManager stackManager, IEventLogManager callersEventLogManager)
        {
            // Only the connection object is built here; the controller passes itself as the
            // callback instance that the channel calls back into.
            m_stackManager = stackManager;

            // The creator of this object (StackSvc ClientPlugin Initialize) must later call
            // the IProtocolStack.Initialized callback to establish the connection to the DefaultPorticaStack
            m_picaConnection = new PicaStackConnection(ReconnectionInterval, this, callersEventLogManager);

            m_protocolStackToken = CommsStackId;
            // Non-signalled until NotifyNewState sees a "Disconnected" session state.
            m_disconnectedEvent = new ManualResetEvent(false);

            // Set the initial session Id
            m_currentSessionId = "0";

            m_icaPortList = new Int32[] { 1494 };

            // Snapshot only: addresses gained or lost after construction are not reflected in
            // PrepareForConnection.
            m_icaIpAddresses = BuildIcaIPAddressList();
        }

        /// <summary>
        /// Lets a derived class read or swap the connection; Initialize opens whatever is stored,
        /// so a swap must happen first, and Dispose casts the stored value to IDisposable.
        /// </summary>
        protected IDuplexStackConnection<IStackControl, IStackControlCallback> PicaConnection
        {
            get { return m_picaConnection; }
            set { m_picaConnection = value; }
        }

        #region IStackControlCallback Members
        /// <summary>
        /// NotifyNewState already turns its own failures into a FaultException, so a failure here
        /// is wrapped twice, with the inner fault's message as the reason.
        /// </summary>
        public void ServiceShutdown()
        {
            try
            {
                NotifyNewState(IcaStackStateEnum.icaStackStateUninitialized);
            }
            catch (Exception e)
            {
                throw new FaultException<ProtocolStackFault>(FillInIcaProtocolStackFault("ServiceShutdown failed", e.Message, e));
            }
        }

        /// <summary>
        /// Converts the service state twice: to a session state, which drives the disconnect event,
        /// and to a stack state. SessionStateChanged runs first because its return value becomes
        /// the session id passed to StackStateChanged.
        /// </summary>
        public void NotifyNewState(IcaStackStateEnum state)
        {
            try
            {
                Log.TraceEntryExit("PortIcaStackControl.NotifyNewState - entry with PortICA state: {0}", state);

                // Outside the inner try, so an ArgumentOutOfRangeException from this conversion
                // reaches the outer catch and becomes a fault instead of being logged.
                string sessionState = StackCommonRoutines.ConvertPicaStateToSessionState(state);
                // The event is null after Dispose; closing the channel during Dispose still raises
                // WcfChannelClosed, which calls back here.
                if (m_disconnectedEvent != null)
                {
                    // Exact, case-sensitive match. Any other session state resets the event, so a
                    // Disconnect issued later waits for a fresh "Disconnected" instead of
                    // returning at once.
                    if (sessionState == "Disconnected")
                    {
                        m_disconnectedEvent.Set();  // Set signalled
                    }
                    else
                    {
                        m_disconnectedEvent.Reset();  // Set non-signalled
                    }
                }

                // Only ArgumentOutOfRangeException is logged and swallowed. If the stack-state
                // conversion throws it, the session id has already been updated, but
                // m_currentStackState keeps its old value and StackStateChanged is not called.
                try
                {
                    m_currentSessionId = m_stackManager.SessionStateChanged(m_protocolStackToken, m_currentSessionId, sessionState);

                    m_currentStackState = StackCommonRoutines.ConvertPicaStateToStackState(state);
                    m_stackManager.StackStateChanged(m_protocolStackToken, m_currentSessionId, m_currentStackState);
                }
                catch (ArgumentOutOfRangeException ex)
                {
                    Log.TraceMsg("Error occured when attempting to convertPortICA state to StackState : {0}", ex.Message);
                }


                Log.TraceEntryExit("PortIcaStackControl.NotifyNewState - exit");
            }
            catch (Exception e)
            {
                throw new FaultException<ProtocolStackFault>(FillInIcaProtocolStackFault("NotifyNewState failed", e.Message, e));
            }
        }

        /// <summary>
        /// A null user, or one missing the domain or the user name, is not reported to the stack
        /// manager; a user with both set is reported under the current session id.
        /// </summary>
        public void NotifyUserChanged(User user)
        {
            try
            {
                Log.TraceEntryExit("PortIcaStackControl.NotifyUserChanged - entry");

                if (user != null)
                {
                    if (!String.IsNullOrEmpty(user.Domain) && !String.IsNullOrEmpty(user.UserName))
                    {
                        m_stackManager.UserChanged(m_protocolStackToken, m_currentSessionId, user.Domain, user.UserName);
                    }

                    Log.TraceMsg("User has changed to {0}/{1}", user.Domain, user.UserName);
                }

                Log.TraceEntryExit("PortIcaStackControl.NotifyUserChanged - exit");
            }
            catch (Exception e)
            {
                throw new FaultException<ProtocolStackFault>(FillInIcaProtocolStackFault("NotifyUserChanged failed", e.Message, e));
            }
        }

        /// <summary>
        /// Always reports something to the stack manager: a null reason gives a fixed text as the
        /// error and an empty message, and a missing message is sent as an empty string.
        /// </summary>
        public void NotifyError(StackControlError errorReason)
        {
            try
            {
                Log.TraceEntryExit("PortIcaStackController.NotifyError - entry");

                if (errorReason != null)
                {
                    if (String.IsNullOrEmpty(errorReason.Message))
                    {
                        Log.TraceErr("Error of type {0} has occured in PortICA. No error message was provided", errorReason.Error);
                        m_stackManager.StackErrorOccurred(m_protocolStackToken, m_currentSessionId, errorReason.Error.ToString(), string.Empty);
                    }
                    else
                    {
                        Log.TraceErr("Error of type {0} has occured in PortICA. Error message is <{1}>", errorReason.Error, errorReason.Message);
                        m_stackManager.StackErrorOccurred(m_protocolStackToken, m_currentSessionId, errorReason.Error.ToString(), errorReason.Message);
                    }
                }
                else
                {
                    Log.TraceMsg("Report an unknown PortIca error.");
                    m_stackManager.StackErrorOccurred(m_protocolStackToken, m_currentSessionId, "Unknown error has occured in PortICA. ErrorReason is null", string.Empty);
                }
            }
            catch (Exception e)
            {
                throw new FaultException<ProtocolStackFault>(FillInIcaProtocolStackFault("NotifyError failed", e.Message, e));
            }
        }

        /// <summary>
        /// The licence decision comes only from LicenseRequest with the stack token and current
        /// session id; the user appears only in the trace.
        /// </summary>
        public LicensingResult GetLicense(User user, UInt32 clientHardwareId)
        {
            try
            {
                if (user != null)
                {
                    Log.TraceEntryExit("GetLicense requested by PortIca for {0}/{1}", user.Domain, user.UserName);
                }
                else
                {
                    Log.TraceEntryExit("GetLicense requested by PortIca for null");
                }

                LicensingResult licensingResult = new LicensingResult();
                licensingResult.IsLicensed = m_stackManager.LicenseRequest(m_protocolStackToken, m_currentSessionId);

                Log.TraceEntryExit("GetLicense returned, IsLicensed is {0}", licensingResult.IsLicensed);
                return licensingResult;
            }
            catch (Exception e)
            {
                throw new FaultException<ProtocolStackFault>(FillInIcaProtocolStackFault("GetLicense failed", e.Message, e));
            }
        }

        /// <summary>
        /// Wraps the policy XML that the stack manager returns for the current session in an
        /// IcaConfig.
        /// </summary>
        public IcaConfig GetIcaPolicyConfig(PolicyArguments policyArgs)
        {
            try
            {
                Log.TraceEntryExit("PortIcaStackController.GetIcaPolicyConfig - entry ");

                IcaConfig policyConfig = new IcaConfig();
                policyConfig.Xml = m_stackManager.GetPolicyConfiguration(m_protocolStackToken, m_currentSessionId);

                Log.TraceEntryExit("PortIcaStackController.GetIcaPolicyConfig - exit ");
                return policyConfig;
            }
            catch (Exception e)
            {
                throw new FaultException<ProtocolStackFault>(FillInIcaProtocolStackFault("GetIcaPolicyConfig failed", e.Message, e));
            }
        }

        /// <summary>
        /// Starts from Invalid. Both ticket and launchRef null stays Invalid; a null clientData
        /// skips validation and also stays Invalid. Otherwise a null result or "Deny" gives
        /// Invalid, credentials give Valid with name, domain and password, and an allowed result
        /// without credentials gives IgnoreTicket.
        /// </summary>
        public PrelogonResult PresentPrelogonData(ClientData clientData, Ticket ticket, String launchRef)
        {
            try
            {
                Log.TraceEntryExit("PresentPrelogonData requested by PortICA");

                PrelogonResult prelogonResult = new PrelogonResult();
                prelogonResult.TicketResult = PrelogonResult.TicketingResult.Invalid;

                // Only both being null is rejected here; a launch reference alone or a ticket
                // alone carries on to validation.
                if ((ticket == null) && (launchRef == null))
                {
                    Log.TraceErr("Logon data contains a null ticket");
                }
                else
                {
                    ValidationResult validationResult = null;

                    ClientDetails clientDetails = new ClientDetails();
                    if (clientData != null)
                    {
                        clientDetails.ClientAddress = clientData.ClientIp;
                        // "X8" writes eight uppercase hex digits, zero-padded, so 255 becomes
                        // "000000FF" and 3054 becomes "00000BEE".
                        clientDetails.ClientHardwareID = clientData.ClientHardwareId.ToString("X8", CultureInfo.InvariantCulture);
                        // Kept for GetSessionMonitoringInfo, which reports it under two keys.
                        m_clientHardwareId = clientDetails.ClientHardwareID;
                        clientDetails.ClientName = clientData.ClientName;
                        clientDetails.LaunchRef = launchRef;

                        // If launchRef exists, the ticket should be null.
                        // Otherwise, the code should fail when checking (ticket.TicketType).
                        if ( ticket != null )
                        {
                            clientDetails.Ticket = ticket.TicketPayload;
                            clientDetails.TicketType = ticket.TicketType;
                        }

                        // The session carries only the current id; the third argument to
                        // ValidateConnection is passed as null.
                        ProtocolSession session = new ProtocolSession();
                        session.Id = m_currentSessionId;
                        validationResult = m_stackManager.ValidateConnection(m_protocolStackToken, session, null, clientDetails);
                    }

                    // Comparison ignores case, so "deny" also refuses. A null ValidateResult is
                    // not equal to "Deny" and therefore counts as allowed.
                    if ((validationResult != null) && !String.Equals(validationResult.ValidateResult, "Deny", StringComparison.OrdinalIgnoreCase))
                    {
                        // Credentials decide between Valid and IgnoreTicket for an allowed
                        // connection.
                        if (validationResult.Credentials != null)
                        {
                            prelogonResult.TicketResult = PrelogonResult.TicketingResult.Valid;
                            prelogonResult.UserName = validationResult.Credentials.Name;
                            prelogonResult.DomainName = validationResult.Credentials.Domain;
                            prelogonResult.Pass = validationResult.Credentials.Password.ToCharArray();
                        }
                        else
                        {
                            prelogonResult.TicketResult = PrelogonResult.TicketingResult.IgnoreTicket;
                        }
                    }
                    else
                    {
                        prelogonResult.TicketResult = PrelogonResult.TicketingResult.Invalid;
                    }
                }

                Log.TraceEntryExit("PresentPrelogonData return to PortICA, Ticket is {0}", prelogonResult.TicketResult);
                return prelogonResult;
            }
            catch (Exception e)
            {
                throw new FaultException<ProtocolStackFault>(FillInIcaProtocolStackFault("PresentPrelogonData failed", e.Message, e));
            }
        }
        #endregion

        #region IProtocolStack members
        /// <summary>
        /// Stores the token, then starts the connection thread. Open returns without waiting for a
        /// connection, so members that use the proxy fail until the thread's first connection
        /// succeeds.
        /// </summary>
        public virtual void Initialize(string protocolStack)
        {
            Log.TraceEntryExit("Initialize - entry: {0}", protocolStack);
            // Set before Open starts the thread, so the state and user pushed by the first
            // SynchroniseWithService already carry this token.
            m_protocolStackToken = protocolStack;
            try
            {
                m_picaConnection.Open();
            }
            catch (Exception e)
            {
                throw new FaultException<ProtocolStackFault>(FillInIcaProtocolStackFault("Initialize failed in the Ica Stack Controller", e.Message, e));
            }

            Log.TraceEntryExit("Initialize - exit");
        }

        /// <summary>
        /// Close blocks until the connection thread has ended and its channel is closed.
        /// </summary>
        public virtual void Uninitialize()
        {
            if (m_picaConnection != null)
            {
                try
                {
                    // The connection is kept after Close, so Initialize can open it again.
                    // Members that use m_picaConnection need Initialize to be called again.
                    m_picaConnection.Close();
                }
                catch (Exception e)
                {
                    throw new FaultException<ProtocolStackFault>(FillInIcaProtocolStackFault("Uninitialize failed", e.Message, e));
                }
            }
        }

        /// <summary>
        /// Turns listening on, builds one entry per local IPv4 address, issues a new token, then
        /// reports the preparing state. For example, two local IPv4 addresses give two entries,
        /// each listing the same single port.
        /// </summary>
        public ProtocolConnectionDetails PrepareForConnection(string launchToken, TimeSpan timeout)
        {
            Log.TraceEntryExit("PortIcaStackController.PrepareForConnection - entry");

            ProtocolConnectionDetails connectionDetails = new ProtocolConnectionDetails();
            List<ProtocolIPPortDetails> ipDetails = new List<ProtocolIPPortDetails>();
            // Outside the try: SetListening throws its own FaultException, which leaves unwrapped,
            // and nothing below runs.
            SetListening(true);

            try
            {
                foreach (String ip in m_icaIpAddresses)
                {
                    ProtocolIPPortDetails icaIpDetails = new ProtocolIPPortDetails();
                    icaIpDetails.IPAddress = ip;
                    // Holds because BuildIcaIPAddressList keeps only IPv4 addresses.
                    icaIpDetails.IPAddressType = "DottedQuad";
                    icaIpDetails.Ports = m_icaPortList;
                    ipDetails.Add(icaIpDetails);
                }

                // With no IPv4 address on the machine this is an empty array, not null.
                connectionDetails.IPDetails = ipDetails.ToArray();

                // Generate a connection token as a 128 bit guid. Most guids are 128 bits
                m_localConnectionToken = Guid.NewGuid().ToString();
                // Guid.ToString uses the "D" format, 36 characters with hyphens; each call
                // replaces the token from the one before.
                connectionDetails.Token = m_localConnectionToken;
            }
            catch (Exception e)
            {
                throw new FaultException<ProtocolStackFault>(FillInIcaProtocolStackFault("PrepareForConnection failed", e.Message, e));
            }

            // Runs only once the details are built, so a failure above leaves the state
            // unreported.
            NotifyNewState(IcaStackStateEnum.icaStackStatePreparing);

            Log.TraceEntryExit("PortIcaStackController.PrepareForConnection - exit");
            return connectionDetails;
        }

        /// <summary>
        /// Only stops listening; no state is reported and the token from PrepareForConnection is
        /// left as it is.
        /// </summary>
        public void CancelPrepareForConnection(string launchToken)
        {
            Log.TraceEntryExit("PortIcaStackController.CancelPrepareForConnection - entry");

            SetListening(false);

            Log.TraceEntryExit("PortIcaStackController.CancelPrepareForConnection - exit");
        }

        /// <summary>
        /// Same path as Disconnect, including the wait for the disconnected state.
        /// </summary>
        public void Detach(String session, TimeSpan timeout)
        {
            Disconnect(session, timeout);
        }

        /// <summary>
        /// Asks the service to disconnect, then waits for NotifyNewState to set the event. The
        /// event is not reset first, so if it is still signalled from an earlier disconnect with no
        /// state change since, the wait returns at once.
        /// </summary>
        public void Disconnect(string session, TimeSpan timeout)
        {
            Log.TraceEntryExit("PortIcaStackController.Disconnect for sesssion {0} - entry", session);

            try
            {
                // A zero timeout returns right after this call. A negative timeout other than
                // TimeSpan.MaxValue gives a negative count that WaitOne rejects, which ends as a
                // fault.
                m_picaConnection.Proxy.DisconnectIcaUser();

                // Now wait for an event if timeout is non-zero. 0 timeout means return right away to the caller, no need to wait for the actual disconnection
                if ((m_disconnectedEvent != null) && (timeout.TotalMilliseconds != 0))
                {
                    // TimeSpan.MaxValue maps to Timeout.Infinite, which makes WaitOne wait without
                    // limit. Any other value is cast to whole milliseconds, for example 30 s becomes
                    // 30000.
                    Int32 timeInMS = (timeout == TimeSpan.MaxValue) ? Timeout.Infinite : (Int32) timeout.TotalMilliseconds;
                    Boolean result = m_disconnectedEvent.WaitOne(timeInMS, false);
                    // The fault thrown here is caught by the catch below and wrapped again, so the
                    // caller sees "Disconnect failed" with an empty reason inside.
                    if (result == false)
                    {
                        // Timed out. Throw exception
                        throw new FaultException<ProtocolStackFault>(FillInIcaProtocolStackFault("Disconnect failed", String.Empty, null));
                    }
                }
            }
            catch (Exception e)
            {
                throw new FaultException<ProtocolStackFault>(FillInIcaProtocolStackFault("Disconnect failed", e.Message, e));
            }
            Log.TraceEntryExit("PortIcaStackController.Disconnect - exit");
        }

        /// <summary>
        /// Unlike Disconnect, returns as soon as the service accepts the request, without waiting
        /// for any state change.
        /// </summary>
        public void LogOff(string session, TimeSpan timeout)
        {
            Log.TraceEntryExit("PortIcaStackController.LogOff for sesssion {0} - entry", session);

            try
            {
                m_picaConnection.Proxy.LogoffUser();
            }
            catch (Exception e)
            {
                throw new FaultException<ProtocolStackFault>(FillInIcaProtocolStackFault("Logoff failed", e.Message, e));
            }
            Log.TraceEntryExit("PortIcaStackController.LogOff - exit");
        }

        /// <summary>
        /// The style becomes an icon, and the timeout becomes milliseconds sent to the service with
        /// the message.
        /// </summary>
        public void SendMessage(String session, String title, String text, String style, TimeSpan timeout)
        {
            Log.TraceEntryExit("PortIcaStackController.SendMessage for sesssion {0} - entry: title='{1}', message='{2}' style={3}", session, title, text, style);

            try
            {
                MessageDetails messageDetails = new MessageDetails();
                messageDetails.Icon = StackCommonRoutines.ConvertMessageStyleToPicaMessageIconType(style);
                messageDetails.MessageText = text;
                messageDetails.MessageTitle = title;
                // TimeSpan.MaxValue maps to UInt32.MaxValue. Other values are rounded to whole
                // milliseconds, so 30 s gives 30000. A negative value such as -1 s throws
                // OverflowException, which the general catch turns into a fault.
                messageDetails.Timeout = (timeout == TimeSpan.MaxValue) ? UInt32.MaxValue : Convert.ToUInt32(timeout.TotalMilliseconds);
                m_picaConnection.Proxy.SendMessage(messageDetails);
            }
            catch (FaultException<SendMessageError> e)
            {
                // The typed fault must be caught before the general catch below; its Reason is put
                // into the message, with the exception's text as the reason.
                string faultMessage = string.Format(CultureInfo.InvariantCulture, "SendMessage failure Error: {0}",
                                                    e.Detail.Reason);
                throw new FaultException<ProtocolStackFault>(FillInIcaProtocolStackFault(faultMessage, e.Message, e));
            }
            catch (Exception e)
            {
                throw new FaultException<ProtocolStackFault>(FillInIcaProtocolStackFault("SendMessage failure Error", e.Message, e));
            }
            Log.TraceEntryExit("PortIcaStackController.SendMessage - exit");
        }

        /// <summary>
        /// Has no try block: failures here leave as the original exceptions, not as
        /// ProtocolStackFault.
        /// </summary>
        public void SetConfiguration(string configuration)
        {
            IcaConfig icaConfig = new IcaConfig();
            icaConfig.Xml = configuration;
            m_picaConnection.Proxy.SetIcaConfig(icaConfig);
        }

        /// <summary>
        /// A false return, a timeout and any other exception each become a fault. The throw sits
        /// after the try, so the FaultException it raises is not caught and rewrapped by this
        /// method's own catch blocks.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification="The contract says this method only throw OperationFailedException")]
        private void SetListening(Boolean isListen)
        {
            ProtocolStackFault pFault = null; 
            try
            {
                if (m_picaConnection.Proxy.SetListening(isListen) == false)
                {
                    pFault = FillInIcaProtocolStackFault("PortICA SetListening to " + isListen.ToString() + " has failed", string.Empty, null);
                }
            }
            catch (System.TimeoutException e)
            {
                pFault = FillInIcaProtocolStackFault("PortICA SetListening to" + isListen.ToString() + " - Timeout", e.Message, e);
            }
            catch (Exception e)
            {
                pFault = FillInIcaProtocolStackFault("Error PortICA SetListening to" + isListen.ToString(), e.Message, e);
            }
            
            if (pFault != null)
            {
                throw new FaultException<ProtocolStackFault>(pFault);
            }

        }

        /// <summary>
        /// Returns the last converted state, or "Unknown" before any notification.
        /// </summary>
        public String GetStackState()
        {
            return m_currentStackState;
        }

        public String GetStackVersion()
        {
            return StackVersion;
        }

        public String GetStackName()
        {
            return CommsStackId;
        }

        /// <summary>
        /// Always 0, whatever m_currentSessionId holds.
        /// </summary>
        public Int32 GetActualSessionId()
        {
            return 0;
        }

        /// <summary>
        /// Reads the service's current configuration XML and picks fields in a fixed order. A
        /// missing field keeps its key with a null value, and the hardware-id pairs appear only
        /// after a prelogon with client data. Errors from the proxy or the parser are not caught
        /// here.
        /// </summary>
        public MonitorInfoKeyValuePair[] GetSessionMonitoringInfo(String session)
        {
            List<MonitorInfoKeyValuePair> keyValuePairs = new List<MonitorInfoKeyValuePair>();

            String xml = m_picaConnection.Proxy.GetCurrentConfiguration();
            XmlDocument doc = new XmlDocument();
            // With no resolver, external resources the document refers to are not fetched while
            // loading.
            doc.XmlResolver = null;
            doc.LoadXml(xml);

            XPathNavigator navigator = doc.CreateNavigator();
            XmlNamespaceManager nsMgr = new XmlNamespaceManager(navigator.NameTable);
            // Paths are written without a prefix; GetXmlValueByThePath adds it to every step so
            // they match namespaced elements.
            nsMgr.AddNamespace(PorticaPrefix, PorticaNamespace);

            keyValuePairs.Add(CreateMonitorInfoKeyValuePair("Client.Address", GetXmlValueByThePath(doc, nsMgr, "/Config/Client/Address")));
            keyValuePairs.Add(CreateMonitorInfoKeyValuePair("Client.Name", GetXmlValueByThePath(doc, nsMgr, "/Config/Client/Name")));

            if (m_clientHardwareId != null)
            {
                keyValuePairs.Add(CreateMonitorInfoKeyValuePair("Client.HardwareId", m_clientHardwareId));
                keyValuePairs.Add(CreateMonitorInfoKeyValuePair("ClientID", m_clientHardwareId));
            }

            keyValuePairs.Add(CreateMonitorInfoKeyValuePair("Display.VerticalResolution", GetXmlValueByThePath(doc, nsMgr, "/Config/Client/VerticalResolution")));
            keyValuePairs.Add(CreateMonitorInfoKeyValuePair("Display.HorizontalResolution", GetXmlValueByThePath(doc, nsMgr, "/Config/Client/HorizontalResolution")));
            keyValuePairs.Add(CreateMonitorInfoKeyValuePair("Connection.EncryptionLevel", GetXmlValueByThePath(doc, nsMgr, "/Config/Client/EncryptionLevel")));

            return keyValuePairs.ToArray();
        }

        /// <summary>
        /// Every "/" becomes "/pica:", so "/Config/Client/Address" turns into
        /// "/pica:Config/pica:Client/pica:Address". A missing node makes SelectSingleNode return
        /// null, and the resulting exception is swallowed, so the method returns null; a bad path
        /// ends the same way.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Not concerned about any reason for failure here")]
        private static string GetXmlValueByThePath(XmlDocument doc, XmlNamespaceManager nsMgr, string path)
        {
            String value = null;

            try
            {
                string fullPath = Regex.Replace(path, "/", string.Format(CultureInfo.InvariantCulture, "/{0}:", PorticaPrefix));
                // Select node on the XPath
                value = doc.SelectSingleNode(fullPath, nsMgr).InnerText;
            }
            catch
            {
                // Ignore all errors.                
            }

            return value;
        }

        static MonitorInfoKeyValuePair CreateMonitorInfoKeyValuePair(string key, string value)
        {
            return new MonitorInfoKeyValuePair() { Key = key, Value = value };
        }

        private static List<String> BuildIcaIPAddressList()
        {
            Log.TraceEntryExit("PorticaController - BuildIcaIPAddressList - entry");

            // An empty list is possible when the machine has no IPv4 address.
            List<String> list = new List<String>();

            // An empty host name makes GetHostEntry return the local machine's addresses. Only
            // IPv4 ones are offered, as each is reported as a dotted quad.
            foreach (IPAddress address in Dns.GetHostEntry(String.Empty).AddressList)
            {   
                if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    list.Add(address.ToString());
                }
            }
            
            Log.TraceEntryExit("PorticaController - BuildIcaIPAddressList - exit");
            return list;
        }

        public void NotifyDetectedLogOff(int sessionId)
        {
            // No SSON awareness implemented in the workstation agent yet
        }

        /// <summary>
        /// The exception type is the full type name, such as "System.TimeoutException", or
        /// "UNKNOWN" when no exception is given. The exception is traced either way, even when it
        /// is null.
        /// </summary>
        private static ProtocolStackFault FillInIcaProtocolStackFault(string message, string reason, Exception ex)
        {
            ProtocolStackFault fault = new ProtocolStackFault();
            fault.Message = message;
            fault.Reason = reason;

            if (ex != null)
            {
                fault.ExceptionType = ex.GetType().ToString();
            }
            else
            {
                fault.ExceptionType = ExceptionTypeUnknown;
            }

            Log.TraceMsg("Ica Stack Controller - {0}", ex);
            return fault;
        }
        #endregion // IProtocolStack members

        #region PicaStackConnection
        /// <summary>
        /// Owns the WCF channel and the thread that keeps it connected. Proxy returns whichever
        /// proxy the latest attempt created, which may not be open yet, so callers read it on each
        /// use rather than keeping it.
        /// </summary>
        private class PicaStackConnection : IDuplexStackConnection<IStackControl, IStackControlCallback>, IDisposable
        {
            /// <summary>
            /// Name of a client endpoint that DuplexChannelFactory looks up in the application
            /// configuration.
            /// </summary>
            private const String NetPipeEndpointConfigurationName = "NetPipePortICA";

            private IStackControl m_picaProxy;

            // Require callback to handle cases where we've lost the connection
            private IStackControlCallback m_callback;

            /// <summary>
            /// Milliseconds the thread waits after an attempt that did not end connected.
            /// </summary>
            private Int32 m_reconnectionInterval;
            private IClientChannel m_wcfChannel;
            private Thread m_attemptReconnectionThread;
            /// <summary>
            /// Set by WcfChannelClosed after a lost connection and by Close to end a wait. Being
            /// auto-reset, one Set releases one wait; a Set with no thread waiting stays pending
            /// and cuts the next wait short.
            /// </summary>
            private AutoResetEvent m_reconnectionEvent;
            /// <summary>
            /// Guards m_hasSuccessfullyConnected between the connection thread and
            /// WcfChannelClosed.
            /// </summary>
            private object m_connectedStateSyncObject;
            private bool m_isTerminating;
            /// <summary>
            /// True from a completed open and resynchronisation until the channel closes;
            /// CloseWcfChannel always clears it.
            /// </summary>
            private bool m_hasSuccessfullyConnected;
            private IEventLogManager m_eventLogManager;

            public PicaStackConnection(Int32 reconnectionInterval, IStackControlCallback callbackInstance, IEventLogManager eventLogManager)
            {
                m_reconnectionInterval = reconnectionInterval;
                m_callback = callbackInstance;
                m_connectedStateSyncObject = new object();

                m_reconnectionEvent = new AutoResetEvent(false);
                m_eventLogManager = eventLogManager;
            }

            public IStackControl Proxy
            {
                get { return m_picaProxy; }
            }

            /// <summary>
            /// Clears both flags so the new thread's loop runs and tries to connect at once; Open
            /// itself returns without waiting.
            /// </summary>
            public void Open()
            {
                // Start the reconnection thread
                m_isTerminating = false;
                m_hasSuccessfullyConnected = false;
                m_attemptReconnectionThread = new Thread(AttemptReconnection);
                m_attemptReconnectionThread.Name = "PortIca Reconnection Thread";
                m_attemptReconnectionThread.Start();
            }

            public void Close()
            {
                // The loop checks this flag before each attempt, and the Set below ends whichever
                // wait the thread is in, so Join returns once any attempt in progress has
                // finished.
                m_isTerminating = true;
                
                // The thread will take advantage of this event
                if (m_attemptReconnectionThread != null)
                {
                    m_reconnectionEvent.Set();
                    m_attemptReconnectionThread.Join();
                    m_attemptReconnectionThread = null;
                }
                
                // The channel is closed only after the thread has stopped, so no new channel can
                // be created afterwards. It is dropped once closed, so a later Close, or the next
                // Open's first attempt, does not close it again.
                CloseWcfChannel(m_wcfChannel);
                // Closing the channel raises Closed, so WcfChannelClosed still reports the
                // uninitialized state and an empty user to the controller.
                m_wcfChannel = null;
            }

            /// <summary>
            /// Tries a graceful close and falls back to Abort on a timeout or communication error;
            /// other exceptions propagate. The connected flag is cleared whether or not closing
            /// succeeds.
            /// </summary>
            private void CloseWcfChannel(ICommunicationObject wcfClient)
            {
                if (wcfClient != null)
                {
                    try
                    {
                        wcfClient.Close();
                    }
                    catch (System.TimeoutException)
                    {
                        wcfClient.Abort();
                    }
                    catch (CommunicationException)
                    {
                        wcfClient.Abort();
                    }
                    finally
                    {
                        wcfClient = null;
                        m_hasSuccessfullyConnected = false;
                    }
                }
            }

            /// <summary>
            /// Each pass takes the lock and, if not connected, discards the old channel, builds a
            /// new one from the named endpoint with the callback instance, opens it, resynchronises
            /// and marks it connected. It then releases the lock and sleeps until woken. A failed
            /// attempt is logged, reported to the event log, and retried after the interval. For
            /// example, with the service down, Open throws, an error event is written, and the next
            /// try comes 10 s later.
            /// </summary>
            [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Do not want any sorts of exception to terminate the agent")]
            private void AttemptReconnection(object state)
            {
                while (!m_isTerminating)
                {
                    Monitor.Enter(m_connectedStateSyncObject);
                    // Records whether the success path has already released the lock, so the
                    // finally block does not release it a second time.
                    Boolean lockRelease = false;

                    try
                    {                                                
                        if (!m_hasSuccessfullyConnected)
                        {
                            Log.TraceMsg("Attempting to reconnect to PortICA");
                            // Closes the channel left by the previous attempt before a new one
                            // replaces it.
                            CloseWcfChannel(m_wcfChannel);

                            // The actual PortICA service will determine if the user will be 
                            // allowed to connect to it.
                            DuplexChannelFactory<IStackControl> callChannelFactory = new DuplexChannelFactory<IStackControl>(m_callback, NetPipeEndpointConfigurationName);
                            // Allows the service to impersonate this process's Windows identity
                            // when handling its calls.
                            callChannelFactory.Credentials.Windows.AllowedImpersonationLevel = System.Security.Principal.TokenImpersonationLevel.Impersonation;
                            m_picaProxy = callChannelFactory.CreateChannel();

                            m_wcfChannel = m_picaProxy as IClientChannel;
                            // Handlers are attached before Open so that Opened reaches
                            // WcfChannelOpened.
                            m_wcfChannel.Opened += WcfChannelOpened;
                            m_wcfChannel.Faulted += WcfChannelFaulted;
                            m_wcfChannel.Closed += WcfChannelClosed;
                            // State and user are resynchronised while the lock is still held, so
                            // before m_hasSuccessfullyConnected becomes true.
                            m_wcfChannel.Open();
                            SynchroniseWithService();

                            // Set only after open and resynchronisation both succeed; if either
                            // throws, the flag stays false and the finally block waits before the
                            // next attempt.
                            m_hasSuccessfullyConnected = true;

                            // Set mode to "No CAConfig Integration"
                            // Session port policy changes should not be effected by CAConfig save
                            m_picaProxy.SetPolicyConfigMode(Obrotro.Portica.Sdk.PolicyConfigModeEnum.policyConfigModeNone);

                            // Released before blocking so WcfChannelClosed can take the lock,
                            // clear the flag and wake this thread.
                            Monitor.Exit(m_connectedStateSyncObject);
                            // After this point the thread blocks with no timeout until
                            // WcfChannelClosed or Close sets the event, then loops to check
                            // m_isTerminating.
                            lockRelease = true;

                            // Allow the Portica client to wake us up via exception handler if we stop a connection
                            m_reconnectionEvent.WaitOne();
                        }
                        else
                        {
                            // Reached when the flag is already true at the start of a pass; the
                            // finally block then waits one interval before checking again.
                            Log.TraceMsg("Error m_hasSuccessfullyConnected is true before we are trying to make a connection");
                        }
                    }
                    catch (Exception e)
                    {
                        Log.TraceMsg("Error occured while trying to connect to PortICA {0}", e);
                        // Runs for every failed attempt, so while the service stays unavailable an
                        // error event is written once per interval.
                        m_eventLogManager.DetectedError("PortIcaConnection", (EventId)eventIdsResIds.ObrotroPortIcaConnectionError, e.Message + " ICA", e.GetType());
                    }
                    finally
                    {
                        // False after a failure or the else branch; the wait ends early only if
                        // Close or WcfChannelClosed sets the event.
                        if ( lockRelease == false )
                        {
                            Monitor.Exit(m_connectedStateSyncObject);
                            m_reconnectionEvent.WaitOne(m_reconnectionInterval, false);
                        }
                    }
                }
            }

            /// <summary>
            /// Reports the uninitialized state and an empty user to the controller. Only if a
            /// connection had completed does it clear the flag and wake the thread, which then
            /// reconnects at once without the interval wait.
            /// </summary>
            protected void WcfChannelClosed(Object sender, EventArgs e)
            {
                Log.TraceMsg("PortICA WCF Connection Closed. Scheduled next reconnection attempt");
                m_callback.NotifyNewState(IcaStackStateEnum.icaStackStateUninitialized);

                m_callback.NotifyUserChanged(new User());

                lock (m_connectedStateSyncObject)
                {
                    if (m_hasSuccessfullyConnected)
                    {
                        m_hasSuccessfullyConnected = false;
                        m_reconnectionEvent.Set();                        
                    }                                                  
                }            
            }

            /// <summary>
            /// Aborting moves the faulted channel to Closed, which raises Closed and hands the rest
            /// to WcfChannelClosed.
            /// </summary>
            protected void WcfChannelFaulted(Object sender, EventArgs e)
            {
                Log.TraceMsg("PortICA WCF Connection Faulted");

                // Then abort
                m_wcfChannel.Abort();
            }

            /// <summary>
            /// Only records an info event; resynchronisation with the service happens after Open
            /// returns, in SynchroniseWithService.
            /// </summary>
            protected void WcfChannelOpened(Object sender, EventArgs e)
            {
                Log.TraceMsg("PortICA WCF Connection Opened");

                m_eventLogManager.DetectedInfo("PortIcaConnection", (EventId)eventIdsResIds.CdsAgentConnectedToPorticaMessageId);
            }

            /// <summary>
            /// Run once Open has returned: Mono raises Opened before its duplex channel receives
            /// replies, so a call made from the Opened handler would wait until it timed out.
            /// </summary>
            private void SynchroniseWithService()
            {
                //get last stackstate from portica
                IcaStackStateEnum icaStackState = m_picaProxy.GetCurrentStackState();
                // Pushed through the controller's NotifyNewState, so the stack manager learns the
                // service's state right after each reconnection.
                m_callback.NotifyNewState(icaStackState);

                //get last user from portica
                User currentUser = m_picaProxy.GetCurrentUser();
                m_callback.NotifyUserChanged(currentUser);
            }

            /// <summary>
            /// Dispose(false) releases nothing, so the thread and event are left alone during
            /// finalization.
            /// </summary>
            ~PicaStackConnection()
            {
                Dispose(false);
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Close stops the thread and closes the channel, and only then is the event closed,
            /// since Close still needs it to wake the thread. A second call finds no thread and no
            /// event and does nothing.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (disposing)
                {
                    Close();

                    if (m_reconnectionEvent != null)
                    {
                        m_reconnectionEvent.Close();
                        m_reconnectionEvent = null;
                    }
                }
            }
        }
        #endregion // PicaStackConnection

        #region IDisposable Members

        /// <summary>
        /// Dispose(false) releases nothing here either.
        /// </summary>
        ~PorticaStackController()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Sets the disconnect event before closing it, so a thread blocked in Disconnect's wait is
        /// released. It then disposes the connection, whose channel close calls back into
        /// NotifyNewState; by then the event is null, which the check there handles.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_disconnectedEvent != null)
                {
                    m_disconnectedEvent.Set();
                    m_disconnectedEvent.Close();
                    m_disconnectedEvent = null;
                }
                // The field's type is the interface, so the connection is cast; whatever
                // PicaConnection stores must implement IDisposable.
                if (m_picaConnection != null)
                {
                    ((IDisposable)m_picaConnection).Dispose();

                    m_picaConnection = null;
                }
            }
        }
        
        #endregion
    }
}
