/*
 * Runs the workstation agent as a Windows service. OnStart reads registry settings into a
 * WorkerStateCache, sets up event log groups, checks the service account, creates the shared
 * components on the cache and starts a background startup thread. That thread moves through a
 * state machine: find a controller source from an AD OU or a registry list, open the WCF hosts,
 * start the session identity receiver, then open the server connection manager. It retries after a
 * random delay, and ClosedownService rolls a failed start back. CleanUp signals the thread, waits
 * for its rollback, then disposes the components; a data-change handler mirrors selected state
 * values into the registry.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.ServiceProcess;
using System.ServiceModel;
using System.ServiceModel.Dispatcher;
using System.Threading;
using System.Xml.Serialization;
using System.IO;
using Obrotro.Cds.CdsUtilities;
using Obrotro.Cds.ADSupport;
using System.Security.Principal;
using System.Text;
using System.Net;
using System.Collections.Generic;
using Obrotro.Cds.CdsUtilities.EventLogManagement;
using Obrotro.Cds.CdsController.DynamicDataStore;
using System.Collections.ObjectModel;
using System.Security.AccessControl;
using System.Globalization;
using Obrotro.Cds.StackCommon;
using System.Configuration;
using Microsoft.Win32;

namespace Obrotro.Cds.WorkstationAgent
{
    /// <summary>
    /// Registrar agent service class
    /// </summary>
    public partial class AgentService : ServiceBase
    {
        /// <summary>
        /// Start up delay in millisecs
        /// </summary>
        private const int delayDefaultValueMs = 0;

        #region controller throttling configuration

        private const int DefaultThrottleThreshold = 3;
        private const int DefaultThrottleThresholdPeriod = 2;
        private const int DefaultRemoveThrottleIdlePeriod = 10;

        #endregion

        /// <summary>
        /// Worker service states
        /// </summary>
        private enum AgentServiceState
        {
            /// <summary>
            /// Values follow the order of the startup steps. StartWorkerAgentThread moves forward
            /// through them one step at a time, and ClosedownService walks back down from the
            /// highest state reached to NotStarted.
            /// </summary>
            NotStarted,
            FoundBaseOUOrRegistryDetails,
            SomeWcfServicesStarted,
            AllWcfServicesStarted,
            SessionIdentityReceiverStarted,
            ServerConnectionManagerStarted
        };

        /// <summary>
        /// The explicit values set the start order. DoAgentFoundBaseOUOrSomeWcfServicesStarted
        /// iterates Enum.GetValues, which yields values in ascending order, so StackController is
        /// opened last. The same values are the keys of serviceHosts.
        /// </summary>
        private enum ServiceId
        {
            Launcher = 0,
            DataQueryService = 1,
            ConfigurationManager = 2,
            SessionManager = 3,
            StackController = 4
        }

        /// <summary>
        /// Replaces the random retry delay whenever DoAgentNotStarted ends without a controller
        /// source. A missing OU or registry list is then checked again after 30 seconds, whatever
        /// startup delays are configured.
        /// </summary>
        private const int NoDDCSourceFoundRetryTimeoutMilliseconds = 30000;
        /// <summary>
        /// OnStart registers this as the NT event log source, and SetupEventLogGroup passes it to
        /// the EventLogManager, so both write under the same source.
        /// </summary>
        private const string EventLogSource = "Obrotro Desktop Service";

        /// <summary>
		/// Service Hosts
		/// </summary>
        Dictionary<ServiceId, ServiceHostBase> serviceHosts;

        /// <summary>
        /// Worker state cache
        /// </summary>
        private WorkerStateCache workerStateCache;

        /// <summary>
        /// To handle the service startup
        /// </summary>
        private Thread startupThread;

        /// <summary>
        /// To communicate with the startup thread
        /// </summary>
        private AutoResetEvent startupEvent;

        /// <summary>
        /// Current wcf start up state
        /// </summary>
        private AgentServiceState state;

        /// <summary>
        /// Start Up retry timeout
        /// </summary>
        private int startUpRetryTimeoutMilliseconds;

        /// <summary>
        /// Built once per instance by ConstructWorkerStateQueryString. OnStart registers the
        /// data-changed listener with this string and WorkerStateCacheDataChangedHandler queries
        /// with it again, so both always ask for the same set of values.
        /// </summary>
        readonly string WorkerStateCacheQuery = ConstructWorkerStateQueryString();

        /// <summary>
        /// Event log manager for the entire service.
        /// A note: this is currently instance level from the worker agent standpoint and probably
        /// can remain so, but if the agent requires time windows of say 60 seconds,
        /// then this would need to be static as well as the groups.
        /// </summary>
        private IEventLogManager m_eventLogManager;

	    [SuppressMessage( "Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters",
            MessageId = "Obrotro.Cds.WorkstationAgent.AgentService.ReportError(System.String)",
            Justification = "TODO: localize messages" )]
        #region Constructor and Startup/Shutdown

        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors",
            Justification = "EventLog is usable in constructor")]
        public AgentService()
        {
            Log.TraceEntryExit("AgentService() - entry");
            try
            {
                // Sets ServiceName and creates the component container that the designer Dispose
                // later disposes.
                this.InitializeComponent();

                // Specify the service has a power event
                CanHandlePowerEvent = true;

                // Specify the service has a session change event
                CanHandleSessionChangeEvent = true;

                // Specify the service can be shutdown
                CanShutdown = true;

                // Initialize the state
                state = AgentServiceState.NotStarted;

                // Subscribe to the UnhandledException event which gets raised whenever there is an unhandled exception.
                AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
                {
                    Log.TraceEntryExit("UnhandledException event handler - entry");
                    // The handler only traces. When IsTerminating is true the process still ends
                    // after the handler returns, so the text only reports that.
                    string terminating = args.IsTerminating ? " The service will now terminate." : string.Empty;
                    Log.TraceMsg("An unhandled exception was not caught in the Obrotro Desktop service.{0} Exception details:\n {1}", terminating, args.ExceptionObject);
                    Log.TraceEntryExit("UnhandledException event handler - exit");
                };
            }
            catch (Exception e)
            {
                // Any failure during construction is traced and written to the NT event log, then
                // rethrown, so the service object is never created.
                Log.TraceErr("Exception while starting worker agent. Worker agent will now stop. Exception: {0}", e);
                NTEventLog.LogError(NTEventLog.EventId.CdsEventWorkerAgentCannotStartException, e.Message, e.GetType());
                throw;
            }
            Log.TraceEntryExit("AgentService() - exit");
        }
        #endregion

        /// <summary>
        /// Produces one pattern of the form Workstation.StateValues.(A|B|...). For example, with
        /// just DesktopId and Protocol it would yield Workstation.StateValues.(DesktopId|Protocol).
        /// The names must stay in step with the case labels in WorkerStateCacheDataChangedHandler,
        /// which matches each returned key in its full dotted form.
        /// </summary>
        private static string ConstructWorkerStateQueryString()
        {
            System.Text.StringBuilder stateSb = new System.Text.StringBuilder();
            stateSb.Append("Workstation.StateValues");
            stateSb.Append(".(");
            bool separatorNeeded = false;
            foreach (string str in new[] {"DesktopId", "ProductLicenseName", "ProductEdition", "LicensingModel",
                "LicenseBurnInDate", "HasValidLicense", "LicenseServerName", "LicenseServerPort",
                "DesktopGroup", "FarmName", "DesktopGroupId", "FarmId", "Protocol"})
            {
                // The flag puts a bar between names but not before the first one.
                if (separatorNeeded)
                {
                    stateSb.Append("|");
                }
                stateSb.Append(str);
                separatorNeeded = true;
            }
            stateSb.Append(")");
            return stateSb.ToString();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Do not want any exceptions to crash the service")]
        private void StartWorkerAgentThread()
        {
            // Converts the cache's seconds into milliseconds and clamps negative settings to zero.
            // The minimum is the lower bound of the random retry wait, and the delta widens the
            // range above it.
            int minStartupRetryDelay = Math.Max(0, workerStateCache.StartupRetryDelayInSeconds * 1000);
            int maxStartupRetryDelta = Math.Max(0, workerStateCache.MaxStartupRetryDelayDeltaInSeconds * 1000);
            // Both parts are non-negative, so a negative sum can only come from wrapping past
            // Int32.MaxValue. For example, 2,000,000,000 + 500,000,000 ms wraps negative and is
            // clamped just below.
            int maxStartupRetryDelay = minStartupRetryDelay + maxStartupRetryDelta;
            if (maxStartupRetryDelay < 0)
            {
                // integer overflow: fix it to be max integer.
                maxStartupRetryDelay = Int32.MaxValue;
            }
            // One generator serves the whole life of the thread, so each pass draws a new delay
            // from the same sequence.
            Random rand = new Random();

            // The expected retry quoted in event messages is the midpoint of the range in whole
            // minutes, with a floor of 1. With a 60 s minimum and a 120 s delta, the range is
            // 60,000 to 180,000 ms and the midpoint is 120,000 ms, so 2 minutes. With both
            // settings at zero it is still reported as 1.
            double averageStartupDelayMinutes = TimeSpan.FromMilliseconds(((double)minStartupRetryDelay + maxStartupRetryDelay) / 2d).TotalMinutes;
            int expectedRetryInMinutes = Math.Max(1, (int)Math.Round(averageStartupDelayMinutes));
            do
            {
                try
                {
                    // Random.Next excludes its upper bound and returns the lower bound when both
                    // bounds are equal. DoAgentNotStarted may replace this value with the
                    // 30-second retry for the current wait.
                    this.startUpRetryTimeoutMilliseconds = rand.Next(minStartupRetryDelay, maxStartupRetryDelay);

                    // These are separate ifs rather than else-ifs. A step that succeeds lets the
                    // next step run in the same pass, and a step that leaves the state unchanged
                    // stops the chain until the next wake-up.
                    if (state == AgentServiceState.NotStarted)
                    {
                        DoAgentNotStarted(expectedRetryInMinutes);
                    }

                    // SomeWcfServicesStarted re-enters the same step, which opens only the hosts
                    // still missing from serviceHosts.
                    if (state == AgentServiceState.FoundBaseOUOrRegistryDetails || state == AgentServiceState.SomeWcfServicesStarted)
                    {
                        DoAgentFoundBaseOUOrSomeWcfServicesStarted();
                    }

                    if (state == AgentServiceState.AllWcfServicesStarted)
                    { 
                        DoAgentAllWcfServicesStarted();
                    }

                    if (state == AgentServiceState.SessionIdentityReceiverStarted)
                    {
                        DoAgentSessionIdentityReceiverStarted();
                    }
                }
                catch (Exception ex)
                {
                    // Only exceptions that escape a step land here, because the OU and WCF steps
                    // catch their own. Failures from the session identity receiver or the
                    // connection manager therefore roll everything back to NotStarted, and the
                    // next pass starts again from controller discovery.
                    Log.TraceErr("An exception has occured while attempting to start: {0}", ex);
                    m_eventLogManager.DetectedWarning("AgentStartUpErrors", NTEventLog.EventId.CdsEventWorkerAgentStartupException, expectedRetryInMinutes, ex.Message, ex.GetType());

                    ClosedownService();
                }

                // Once ServerConnectionManagerStarted is reached, no step matches and the loop
                // only waits. WaitOne returns true only when CleanUp sets startupEvent, and that
                // ends the loop.
                Log.TraceMsg("Start up thread will sleep for {0} ms", startUpRetryTimeoutMilliseconds);
            }
            while ( !startupEvent.WaitOne(startUpRetryTimeoutMilliseconds, false) );

            // Runs on this thread after the stop signal. Everything the thread opened is therefore
            // closed before CleanUp's Join returns and CleanUp disposes the components on the
            // cache.
            ClosedownService();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "We want to identify specific failure for this service state")]
        private void DoAgentNotStarted(int expectedRetryInMinutes)
        {
            // A non-empty OU GUID from the cache selects the Active Directory path; otherwise a
            // hard-coded controller list from the cache selects a registry-based provider. Only a
            // successful path sets FoundBaseOUOrRegistryDetails. Every failure leaves NotStarted
            // and shortens the next wait to 30 seconds.
            Log.TraceMsg("StartWorkerAgentThread: Looking for base OU");

            string baseOU = string.Empty;
            string[] controllers = null;
            SecurityIdentifier[] sids = null;

            try
            {
                baseOU = workerStateCache.OrganizationalUnitGuid;

                if (string.IsNullOrEmpty(baseOU))
                {
                    Log.TraceErr("The AD Guid cannot be found from the registry or it is set to null or empty");
                    Log.TraceMsg("Checking for controller details in registry");

                    ReadOnlyCollection<string> hardCodedControllers = workerStateCache.HardCodedControllers;
                    ReadOnlyCollection<string> hardCodedSids = workerStateCache.HardCodedSids;

                    // Without a hard-coded list there is no controller source, so the state stays
                    // NotStarted and the warning below is raised.
                    if (hardCodedControllers != null)
                    {
                        // this bit allows the service code to think it started in the normal way
                        baseOU = "<using-local-configuration>";

                        Log.TraceMsg("StartWorkerAgentThread: found hard-coded list of DDCs:");
                        foreach (string hardCodedController in hardCodedControllers)
                        {
                            Log.TraceMsg(string.Format(CultureInfo.InvariantCulture, "\t{0}", hardCodedController));
                        }
                        // Copies the read-only collection into the array that the registry-based
                        // provider takes.
                        controllers = new string[hardCodedControllers.Count];
                        hardCodedControllers.CopyTo(controllers, 0);

                        // An explicit SID list takes priority over mapping controller names. Each
                        // entry that fails to parse is traced and dropped, so the array may be
                        // shorter than the list, or empty.
                        if (hardCodedSids != null)
                        {
                            Log.TraceMsg("StartWorkerAgentThread: found hard-coded list of SIDs:");
                            var sidsList = new List<SecurityIdentifier>();
                            foreach (string hardCodedSid in hardCodedSids)
                            {
                                Log.TraceMsg(string.Format(CultureInfo.InvariantCulture, "\t{0}", hardCodedSid));
                                try
                                {
                                    sidsList.Add(new SecurityIdentifier(hardCodedSid));
                                    Log.TraceMsg("Sid is valid");
                                }
                                catch (Exception except)
                                {
                                    Log.TraceMsg("Sid is invalid\n{0}", except);
                                }
                            }
                            sids = sidsList.ToArray();
                        }
                        else if (workerStateCache.SupportMultipleForestEnvironment)
                        {
                            // map the DDC FQDNs to SIDs
                            Log.TraceMsg("StartWorkerAgentThread: mapping hard-coded list of DDCs to SIDs:");
                            var sidsList = new List<SecurityIdentifier>();
                            foreach (var hardCodedController in hardCodedControllers)
                            {
                                try
                                {
                                    // this conversion is as specified for the previous method for 
                                    // getting the DDCs from the Active Directory
                                    var nameSplit = hardCodedController.Split('.');
                                    // Turns host.domain.rest into domain\host$, the computer
                                    // account form. A name with no dot throws
                                    // IndexOutOfRangeException here; the catch below traces it and
                                    // skips only that controller.
                                    var domName = nameSplit[1] + "\\" + nameSplit[0] + "$";

                                    Log.TraceMsg("converting FQDN {0} to {1}", hardCodedController, domName);
                                    var account = new NTAccount(domName);
                                    // Resolves the account name to its SID through Windows. A
                                    // failure for one controller is traced and the others are
                                    // still mapped.
                                    var sid = account.Translate(typeof(SecurityIdentifier)) as SecurityIdentifier;
                                    sidsList.Add(sid);
                                    Log.TraceMsg("Mapped {0} to SID {1}", domName, sid.ToString());
                                }
                                catch (Exception except)
                                {
                                    Log.TraceMsg("Failed to map DDC {0} to SID\n{1}", hardCodedController, except);
                                }
                            }
                            sids = sidsList.ToArray();
                        }

                        // Stays null unless the configured text deserializes as
                        // RegistrarEndpointInfo. The parsed object is thrown away, because the
                        // parse only validates the text, and an invalid pattern leaves null so the
                        // provider uses its defaults.
                        string endpointPattern = null;
                        if (!String.IsNullOrEmpty(workerStateCache.EndpointPattern))
                        {
                            Log.TraceMsg("StartWorkerAgentThread: found endpoint pattern:");
                            Log.TraceMsg("{0}", workerStateCache.EndpointPattern);
                            Log.TraceMsg("Validating endpoint pattern:");

                            try
                            {
                                var xmlSerializer = new XmlSerializer(typeof(RegistrarEndpointInfo));
                                xmlSerializer.Deserialize(new StringReader(workerStateCache.EndpointPattern));
                                endpointPattern = workerStateCache.EndpointPattern;
                            }
                            catch (Exception except)
                            {
                                Log.TraceMsg("Endpoint pattern is not valid. Defaults will be tried.\n{0}", except);
                            }
                        }

                        // If neither SID branch ran, sids is still null here and is passed on as
                        // null, along with the multiple-forest flag.
                        workerStateCache.ADProvider = ADSupport.ADSupport.CreateVdaRegistryBasedProvider(controllers, sids, endpointPattern, workerStateCache.SupportMultipleForestEnvironment);
                        state = AgentServiceState.FoundBaseOUOrRegistryDetails;
                    }

                    if (state != AgentServiceState.FoundBaseOUOrRegistryDetails)
                    {
                        // Reached only when no hard-coded list exists. It is logged through the OU
                        // group, which SetupEventLogGroup may set to suppress repeats.
                        m_eventLogManager.DetectedWarning("OU", NTEventLog.EventId.CdsEventWorkerAgentBaseOUBlank, expectedRetryInMinutes);
                    }
                }
                else
                {
                    Log.TraceMsg("StartWorkerAgentThread: Found base OU {0}", baseOU);

                    try
                    {
                        // The provider is created, then checked against AD twice. If either lookup
                        // throws ADSupportException, the state stays NotStarted even though
                        // BaseOUGuid and ADProvider are already assigned, and the next pass
                        // assigns them again.
                        workerStateCache.BaseOUGuid = baseOU;

                        workerStateCache.ADProvider = ADSupport.ADSupport.CreateProvider();

                        // Test that the AD provider can talk to AD
                        workerStateCache.ADProvider.FindFarmByGuid(baseOU);

                        // The distinguished name found for the OU is reported in the info event
                        // below alongside the GUID.
                        string ddcPath = workerStateCache.ADProvider.FindObjectDN(baseOU);

                        state = AgentServiceState.FoundBaseOUOrRegistryDetails;
                        m_eventLogManager.DetectedInfo("OU", NTEventLog.EventId.CdsEventWorkerAgentGoodOU, ddcPath, baseOU);
                    }
                    catch (ADSupportException exception)
                    {
                        m_eventLogManager.DetectedWarning("OU", NTEventLog.EventId.CdsEventWorkerAgentBaseOUInvalid, exception.Message, exception.GetType(), expectedRetryInMinutes);
                    }
                }
            }
            catch (Exception ex)
            {
                // Other exception types from either branch, including a failure creating the
                // registry-based provider, are logged as errors in the OU group with the expected
                // retry time.
                Log.TraceErr("Error when trying to get OU Guid from the registry: {0}", ex);
                m_eventLogManager.DetectedError("OU", NTEventLog.EventId.CdsEventWorkerAgentFailedToGetBaseOUFromReg, ex.Message, ex.GetType(), expectedRetryInMinutes);
            }

            // if we've failed to find any DDC source, retry quickly (to try to avoid race conditions with configuration in image-based deployments).
            // 30 seconds is an arbitrary choice that is a heuristic: estimating the duration of branding, etc
            if (state != AgentServiceState.FoundBaseOUOrRegistryDetails)
            {
                // This overrides the random delay that StartWorkerAgentThread chose, for this wait
                // only; the next pass draws a fresh random value.
                startUpRetryTimeoutMilliseconds = NoDDCSourceFoundRetryTimeoutMilliseconds;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "We want to identify specific failure for this service state")]
        private void DoAgentFoundBaseOUOrSomeWcfServicesStarted()
        {
            // Opens each missing host in ServiceId order and records it in serviceHosts straight
            // away. A failure part way through leaves the earlier hosts open and tracked, either
            // for the next retry or for ClosedownService.
            Log.TraceMsg("StartWorkerAgentThread: Setting up WCF services");
            try
            {
                foreach (ServiceId serviceId in Enum.GetValues(typeof(ServiceId)))
                {
                    if (!serviceHosts.ContainsKey(serviceId))
                    {
                        ServiceHost newServiceHost = InitAndStartWcfService(serviceId);
                        // Set as soon as one host opens, so ClosedownService knows there is
                        // something to close even if a later host fails.
                        state = AgentServiceState.SomeWcfServicesStarted;

                        // StackController's description is not added to the cache's service list.
                        // It also gets no authorization manager in InitAndStartWcfService.
                        if (serviceId != ServiceId.StackController)
                        {
                            workerStateCache.AddService(newServiceHost.Description);
                        }

                        serviceHosts.Add(serviceId, newServiceHost);
                    }
                }

                //Log some information about the started service.
                Log.TraceMsg("StartWorkerAgentThread: WCF services started");
                // Logged once per successful run of this step, in the Wcf group.
                m_eventLogManager.DetectedInfo("Wcf", NTEventLog.EventId.CdsEventWorkerAgentGoodWcf);

                // Reached only when every ServiceId has a host in serviceHosts.
                state = AgentServiceState.AllWcfServicesStarted;
            }
            catch (Exception ex)
            {
                // The failure is logged but not rethrown, so no rollback happens. The state stays
                // FoundBaseOUOrRegistryDetails or SomeWcfServicesStarted, and the next wake-up
                // retries only the missing hosts.
                Log.TraceErr("Exception starting WCF services: ({0})", ex);
                m_eventLogManager.DetectedError("Wcf", NTEventLog.EventId.CdsEventWorkerAgentBadWcf, ex.Message, ex.GetType());
            }
        }

        private void DoAgentAllWcfServicesStarted()
        {
            Log.TraceMsg("StartWorkerAgentThread: Starting Session Identity Receiver");
            // There is no local catch. A failure here reaches StartWorkerAgentThread's handler,
            // which rolls everything back to NotStarted.
            workerStateCache.SessionIdentityReceiver.StartPipeListening();
            Log.TraceMsg("StartWorkerAgentThread: Session Identity Receiver started");
            state = AgentServiceState.SessionIdentityReceiverStarted;
        }

        private void DoAgentSessionIdentityReceiverStarted()
        {
            //Start the service connection manager
            Log.TraceMsg("StartWorkerAgentThread: Starting service connection manager");
            // Same as the receiver step: a failure to open propagates to the startup loop and
            // triggers a full rollback.
            workerStateCache.ServerConnectionManager.Open();
            Log.TraceMsg("StartWorkerAgentThread: Service connection manager started");
            // This is the last state of the sequence. No step in StartWorkerAgentThread matches
            // it, so the thread idles until it is stopped.
            state = AgentServiceState.ServerConnectionManagerStarted;

            Log.TraceMsg("StartWorkerAgentThread: Start up sequence completed");
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Do not want any exceptions to crash the service")]
        private void ClosedownService()
        {
            try
            {
                // Undoes the startup steps in reverse order. Each block lowers the state by one
                // level so the next block handles the next layer down, and starting from any state
                // runs exactly the blocks for that state and below it.
                if (state == AgentServiceState.ServerConnectionManagerStarted)
                {
                    Log.TraceMsg("Stopping Service connection manager");

                    if (workerStateCache.ServerConnectionManager != null)
                    {
                        // Close down the connection to the service.
                        workerStateCache.ServerConnectionManager.Close();
                    }

                    // Lowered so the following block also stops the session identity receiver.
                    state = AgentServiceState.SessionIdentityReceiverStarted;
                }

                if (state == AgentServiceState.SessionIdentityReceiverStarted)
                {
                    Log.TraceMsg("Stopping Session Identity Receiver");
                    workerStateCache.SessionIdentityReceiver.StopPipeListening();

                    state = AgentServiceState.AllWcfServicesStarted;
                }

                if (state == AgentServiceState.AllWcfServicesStarted || state == AgentServiceState.SomeWcfServicesStarted)
                {
                    // StackController is uninitialized before its host closes. Any failure is
                    // swallowed so that the hosts are still closed.
                    if (workerStateCache.StackController != null)
                    {
                        try
                        {
                            workerStateCache.StackController.Uninitialize();
                        }
                        catch (Exception)
                        {
                            //Don't block deregister if uninitialize fails
                        }
                    }

                    foreach (ServiceHostBase serviceHost in serviceHosts.Values)
                    {
                        Log.TraceMsg("Stopping {0} WCF service", serviceHost.Description.Name);

                        if (serviceHost != null)
                        {
                            try
                            {
                                // Close shuts the host down gracefully. On a communication or
                                // timeout failure the host is aborted instead, so the rollback
                                // does not stall on one host.
                                serviceHost.Close();
                            }
                            catch (CommunicationException ex)
                            {
                                Log.TraceMsg("Failed to close WCF service, aborting the WCF service: {0}", ex);
                                serviceHost.Abort();
                            }
                            catch (System.TimeoutException ex)
                            {
                                Log.TraceMsg("Timeout while closing WCF service, aborting the WCF service: {0}", ex);
                                serviceHost.Abort();
                            }
                        }
                    }
                    // Emptying the map makes the next startup pass open every host afresh.
                    serviceHosts.Clear();

                    state = AgentServiceState.FoundBaseOUOrRegistryDetails;
                }
            }
            catch (Exception e)
            {
                // The state in the message is the level the rollback had reached when the
                // exception was thrown.
                Log.TraceErr("An exception has occured while attempting to roll back controller from {0} state. Exception {1}", this.state, e);
            }

            // Whatever happened above, the service ends in NotStarted, so the next pass of the
            // startup loop starts again with controller discovery.
            state = AgentServiceState.NotStarted;
        }

        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters",
            MessageId = "Obrotro.Cds.WorkstationAgent.AgentService.ReportError(System.String)",
            Justification = "TODO: localize messages")]
        protected override void OnStart(string[] args)
        {
            Log.TraceEntryExit("AgentService.OnStart entered");

            // The source is registered before the first NT event log entry is written.
            NTEventLog.RegisterEventSource(AgentService.EventLogSource);
            NTEventLog.LogInfo(NTEventLog.EventId.CdsEventWorkerAgentStarting);

            try
            {
                // Either key may be missing and come back null. Both are passed to
                // WorkerStateCache as they are.
                IRegistryKey obrotroVirtualDesktopAgentKey = new Win32Registry().LocalMachine.OpenSubKey(@"Software\Obrotro\VirtualDesktopAgent");
                IRegistryKey obrotroVirtualDesktopAgentPolicyKey = new Win32Registry().LocalMachine.OpenSubKey(@"Software\Policies\Obrotro\VirtualDesktopAgent");

                if (obrotroVirtualDesktopAgentKey != null)
                {
                    // The debug delay defaults to 0 ms when the value is absent. Convert.ToInt32
                    // throws on a value that is not a number, which the catch below turns into a
                    // start failure. The sleep blocks OnStart itself.
                    var startupDelay = obrotroVirtualDesktopAgentKey.GetValue("WorkerAgentDebugStartupDelayMS", delayDefaultValueMs);
                    if (startupDelay != null)
                    {
                        int startupDelayMs = Convert.ToInt32(startupDelay, CultureInfo.InvariantCulture);
                        Log.TraceMsg("Delaying for {0} ms before starting workstation agent service", startupDelayMs);
                        Thread.Sleep(startupDelayMs);
                    }
                }

                //Read hard coded settings that are not expected to change
                workerStateCache = new WorkerStateCache(obrotroVirtualDesktopAgentKey, obrotroVirtualDesktopAgentPolicyKey);

                // Subscribes WorkerStateCacheDataChangedHandler to changes in the values named by
                // WorkerStateCacheQuery.
                workerStateCache.AddDataChangedListener(WorkerStateCacheQuery, WorkerStateCacheDataChangedHandler, 0, null);

                // This is here because the event log groups depend on settings from WorkerStateCache
                if (m_eventLogManager == null)
                {
                    // Must follow the cache's creation, because the group filters depend on its
                    // Suppress flags. The manager must also exist before the account check below
                    // logs through it.
                    SetupEventLogGroup();
                }

                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                var networkServiceSid = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null);

                // The service must run as Network Service. If it does not, the error is logged and
                // Stop is requested before any component or the startup thread is created.
                if (!identity.User.Equals(networkServiceSid))
                {
                    m_eventLogManager.DetectedError("AgentStartUpErrors", NTEventLog.EventId.CdsEventWorkerAgentWrongUserAccount, identity.Name);
                    Stop();
                    return;
                }

                // Components are created on the cache before the startup thread runs, because the
                // WCF services and the other components receive the cache. CleanUp disposes them
                // in the order ServerConnectionManager, WorkerMonitor, Launcher, StackController.
                workerStateCache.EventLogManager = m_eventLogManager;
                workerStateCache.ControllerChannelFactory = new ControllerConnectionFactory();
                workerStateCache.StackController = new StackController(workerStateCache);

                //Create worker monitor to watch for crashes
                workerStateCache.WorkerMonitor = new WorkerMonitor(workerStateCache);
                workerStateCache.WorkerMonitor.StartMonitoring();

                // Create a launcher to launch user processes etc.
                workerStateCache.Launcher = new Launcher(workerStateCache);

                //Create the service connection manager
                workerStateCache.ServerConnectionManager = new ServerConnectionManager(workerStateCache);

                //Create the session identity receiver object.
                workerStateCache.SessionIdentityReceiver = new SessionIdentityReceiver(workerStateCache);

                // Set the delegate which is called whenever there is an uncaught exception in any thread of the worker
                // agent service.
                ExceptionHandler.AsynchronousThreadExceptionHandler = new UnhandledWcfExceptionHandler();
                
                // Both must exist before the thread starts, because it reads serviceHosts and
                // waits on startupEvent.
                serviceHosts = new Dictionary<ServiceId, ServiceHostBase>();
                startupEvent = new AutoResetEvent(false);

                // Create a thread which does some higher level processing which includes
                // finding the controllers and setting up the WCF services.
                // This thread keeps retrying until all of the expected services are started.
                startupThread = new Thread(StartWorkerAgentThread);
                // OnStart returns without waiting for discovery or WCF startup; those run and
                // retry on this thread.
                startupThread.Start();
            }
            catch (Exception ex)
            {
                Log.TraceErr("Exception while starting workstation agent service: {0}", ex);
                // Log the error because this is a critical error
                NTEventLog.LogError(NTEventLog.EventId.CdsEventWorkerAgentCannotStartException, ex.Message, ex.GetType());

                // Rethrowing makes the service controller see the start as failed.
                throw;
            }

            Log.TraceEntryExit("AgentService.OnStart exit");
        }

        private void UnauthorizedUserHandler(string controllerSid, string controllerName, string machineIP)
        {
            // Called back by the farm's authorization manager when a caller is refused; an empty
            // name becomes Unknown machine. With no SID, the warning goes to the shared
            // UnauthorizedController group, which is throttled. With a SID, a group name built
            // from the SID is passed together with UnauthorizedController.
            string inName = string.IsNullOrEmpty(controllerName) ? "Unknown machine" : controllerName;

            if(string.IsNullOrEmpty(controllerSid))
            {
                m_eventLogManager.DetectedWarning("UnauthorizedController", NTEventLog.EventId.CdsEventWorkerAgentUnauthorizedController, inName, machineIP);
            }
            else
            {
                m_eventLogManager.DetectedWarning(EventLogGroup.PerControllerAuthorization(controllerSid), "UnauthorizedController",
                    NTEventLog.EventId.CdsEventWorkerAgentUnauthorizedController, inName, machineIP); 
            }
        }

        private ServiceAuthorizationManager AuthorizationManager
        {
            get
            {
                try
                {
                    // Read again for each host in InitAndStartWcfService, with
                    // UnauthorizedUserHandler as the callback. A SystemException is traced and
                    // rethrown, so that host fails to start.
                    return workerStateCache.ADProvider.Farm.ServerAuthorisationManager(UnauthorizedUserHandler);
                }
                catch (SystemException)
                {
                    Log.TraceErr("Failed to get server authorization manager");
                    throw;
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Do not want any exceptions to prevent the service stopping")]
        protected override void OnStop()
        {
            Log.TraceEntryExit("AgentService.OnStop entered");

            m_eventLogManager.DetectedInfo("AgentStatus", NTEventLog.EventId.CdsEventWorkerAgentStopping);

            try
            {
                // Exceptions from CleanUp are only traced, so the stopped event is still written
                // and the stop completes normally.
                CleanUp();
            }
            catch (Exception e)
            {
                Log.TraceMsg("Exception raised during stop: {0}", e);
            }

            m_eventLogManager.DetectedInfo("AgentStatus", NTEventLog.EventId.CdsEventWorkerAgentStopped);

            Log.TraceEntryExit("AgentService.OnStop exit");
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Do not want any exceptions to prevent the service stopping")]
        protected override void OnShutdown()
        {
            Log.TraceEntryExit("AgentService.OnShutdown entered");

            try
            {
                // Performs the same cleanup as OnStop but writes no status events. Errors are
                // swallowed so shutdown is not held up.
                CleanUp();
            }
            catch (Exception e)
            {
                Log.TraceMsg("Exception raised during shutdown: {0}", e);
            }

            Log.TraceEntryExit("AgentService.OnShutdown exit");
        }

        /// <summary>
        /// Time to suspend/resume or low battery etc... 
        /// </summary>
        /// <param name="powerStatus">Power Status Description</param>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            Log.TraceEntryExit("AgentService.OnPowerEvent entered with state {0}", powerStatus);

            switch (powerStatus)
            {
                case PowerBroadcastStatus.QuerySuspend:
                    Log.TraceMsg("AgentService.OnPowerEvent: Suspending... cause any active sessions to disconnect");

                    try
                    {
                        // Sessions get 5 seconds to disconnect. A timeout or
                        // OperationFailedException is only logged, so the connection manager is
                        // still suspended and the suspend goes ahead.
                        workerStateCache.StackController.DisconnectAll(TimeSpan.FromMilliseconds(5000));
                    }
                    catch(System.TimeoutException)
                    {
                        Log.TraceErr("AgentService.OnPowerEvent: Timed out disconnecting the worker sessions");
                    }
                    catch (OperationFailedException)
                    {
                        Log.TraceErr("AgentService.OnPowerEvent: Faild disconnecting the worker sessions");
                    } 
                    
                    if (workerStateCache != null && workerStateCache.ServerConnectionManager != null)
                    {
                        workerStateCache.ServerConnectionManager.Suspend();
                    }
                    break;

                // A failed suspend query and every kind of resume restore the connection manager,
                // undoing the Suspend done on QuerySuspend. Other statuses fall through with no
                // action.
                case PowerBroadcastStatus.QuerySuspendFailed:
                case PowerBroadcastStatus.ResumeCritical:
                case PowerBroadcastStatus.ResumeSuspend:
                case PowerBroadcastStatus.ResumeAutomatic:
                    Log.TraceMsg("Resuming...");
                    
                    if (workerStateCache != null && workerStateCache.ServerConnectionManager != null)
                    {
                        workerStateCache.ServerConnectionManager.Restore();
                    }
                    break;
            }

	        Log.TraceEntryExit( "AgentService.OnPowerEvent exit" );
		    // The result comes from the base implementation; this method itself never refuses a
		    // suspend.
		    return base.OnPowerEvent( powerStatus );
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            Log.TraceMsg("Got session change for session {0}, change is {1}", changeDescription.SessionId, changeDescription.Reason);

            // Only logon and logoff are forwarded to the stack controller. Other changes are only
            // traced.
            if (changeDescription.Reason == SessionChangeReason.SessionLogoff ||
                changeDescription.Reason == SessionChangeReason.SessionLogon)
            {
                workerStateCache.StackController.NotifyTerminalServiceSessionChange(changeDescription);
            }

            base.OnSessionChange(changeDescription);
        }

        /// <summary>
        /// Clean Up generic logoff and stop agent
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "We want to clean up as many resource as possible")]
        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters",
           MessageId = "Obrotro.Cds.WorkstationAgent.AgentService.ReportError(System.String)",
           Justification = "TODO: localize messages")]
        private void CleanUp()
        {
            // Order matters here. The startup thread is signalled and joined first, so its final
            // ClosedownService has closed the WCF hosts and connections before the components
            // below are disposed. Each field is set to null after disposal, so a second call, such
            // as OnStop followed by Dispose, skips what is already gone.
            Log.TraceEntryExit("AgentService.CleanUp start");

            // Stop the WorkerAgent thread if its running.
            if (startupThread != null)
            {
                startupEvent.Set();
                startupThread.Join();
                startupThread = null;
            }

            if (startupEvent != null)
            {
                // Closed only after the Join, when no thread is waiting on the event any more.
                startupEvent.Close();
                startupEvent = null;
            }

            // Close the service connection manager if its open.
            if (workerStateCache != null && workerStateCache.ServerConnectionManager != null)
            {
                // The connection manager is disposed first, ahead of the components it may call.
                workerStateCache.ServerConnectionManager.Dispose();
                workerStateCache.ServerConnectionManager = null;
            }

            if (workerStateCache != null && workerStateCache.WorkerMonitor != null)
            {
                workerStateCache.WorkerMonitor.Dispose();
                workerStateCache.WorkerMonitor = null;
            }
            
            if (workerStateCache != null && workerStateCache.Launcher != null)
            {
                workerStateCache.Launcher.Dispose();
                workerStateCache.Launcher = null;
            }

            if (workerStateCache != null && workerStateCache.StackController != null)
            {
                workerStateCache.StackController.Dispose();
                workerStateCache.StackController = null;
            }

            // Any services that were aready open will be closed in the ClosedownService method
            // which is called when the startup thread exits
            try
            {
                Log.TraceMsg("Clearing Worker State Cache");
                if (workerStateCache != null)
                {
                    // The cache is disposed last, after the components stored on it.
                    workerStateCache.Dispose();
                    workerStateCache = null;
                }
                workerStateCache = null;
            }
            catch (Exception ex)
            {
                Log.TraceErr("Exception while cleaning up workstation service components : {0}", ex);
            }

			Log.TraceEntryExit("AgentService.CleanUp complete");
        }

        private void SetupEventLogGroup()
        {
            // Each group name is the first argument that the Detected* calls elsewhere pass.
            // Groups not covered by a Suppress flag in the cache pass every message through.
            m_eventLogManager = new EventLogManager(EventLogSource);
            m_eventLogManager.AddEventGroup("AgentStatus");

            // With suppression on, every brokered-session message is dropped; otherwise they all
            // pass.
            if (workerStateCache.SuppressBrokeredSessionMessages)
            {
                m_eventLogManager.AddEventGroup("BrokeredSessionState",
                    new SuppressAllMessages());
            }
            else
            {
                m_eventLogManager.AddEventGroup("BrokeredSessionState");
            }

            // A single flag controls the OU, Wcf and AgentStartUpErrors groups, which are the
            // three the startup thread logs through on each retry.
            if (workerStateCache.SuppressServiceStartupMessages)
            {
                m_eventLogManager.AddEventGroup("OU",
                    new SuppressRepeatedMessage());
                m_eventLogManager.AddEventGroup("Wcf",
                    new SuppressRepeatedMessage());
                m_eventLogManager.AddEventGroup("AgentStartUpErrors",
                    // start up exceptions from different components will not be considered
                    // the same since only the exception message and time is checked
                    // so only number of start attempts and time since last one
                    // will suppress any raised
                    new SuppressRepeatedMessage(
                        EventComparisonCriteria.MessageLevel |
                        EventComparisonCriteria.EventId, NTEventLog.EventId.CdsEventWorkerAgentFailedToInitializeAgain,
                        SuppressEventArg.Arg1));
            }
            else
            {
                m_eventLogManager.AddEventGroup("OU");
                m_eventLogManager.AddEventGroup("Wcf");
                m_eventLogManager.AddEventGroup("AgentStartUpErrors");
            }

            if (workerStateCache.SuppressObtainedControllerListMessages)
            {
                m_eventLogManager.AddEventGroup("ControllerList", 
                    new SuppressRepeatedMessage());
            }
            else
            {
                m_eventLogManager.AddEventGroup("ControllerList");
            }

            if (workerStateCache.SuppressPorticaConnectionStatusMessages)
            {
                // Combines two filters: info messages are held back until a problem occurs, and
                // repeated messages are suppressed.
                m_eventLogManager.AddEventGroup("PortIcaConnection", 
                    new SuppressInfoMessagesUntilProblemsOccurs(), 
                    new SuppressRepeatedMessage());
            }
            else
            {
                m_eventLogManager.AddEventGroup("PortIcaConnection");
            }

            // Here repeats are compared by message level only.
            if (workerStateCache.SuppressFailedToRegisterWithAnyControllerMessages)
            {
                m_eventLogManager.AddEventGroup("NotRegisteredWithAnyControllers", 
                    new SuppressRepeatedMessage(EventComparisonCriteria.MessageLevel));
            }
            else
            {
                m_eventLogManager.AddEventGroup("NotRegisteredWithAnyControllers");
            }

            // Always throttled, whatever the flags. It uses the cache's
            // ControllerAuthorizationTimeBasedSuppressConfig threshold count, window and quiet
            // duration, with one event id for starting the throttle and another for lifting it.
            m_eventLogManager.AddEventGroup(
                "UnauthorizedController",
                new SuppressEventGroupAfterNOccurrence(
                    workerStateCache.ControllerAuthorizationTimeBasedSuppressConfig.SuppressThresholdCount,
                    workerStateCache.ControllerAuthorizationTimeBasedSuppressConfig.ThresholdWindowDuration,
                    NTEventLog.EventId.CdsEventWorkerAgentThrottleUnauthorizedController,
                    workerStateCache.ControllerAuthorizationTimeBasedSuppressConfig.RemoveSuppressQuietDuration,
                    NTEventLog.EventId.CdsEventWorkerAgentRemoveThrottleUnauthorizedController));

            if (workerStateCache.SuppressPerControllerAuthorizationMessages)
            {
                // The delegate builds a group for the controller SID it is given, named by
                // EventLogGroup.PerControllerAuthorization. The two branches differ only in
                // whether SuppressRepeatedMessage is attached.
                m_eventLogManager.AddDynamicEventGroup(
                    "ControllerAuthorization",
                    delegate(string prefix, string controllerSid, IEventLogManager manager)
                    {
                        manager.AddEventGroup(
                            EventLogGroup.PerControllerAuthorization(controllerSid),
                            new SuppressRepeatedMessage());
                    });
            }
            else
            {
                m_eventLogManager.AddDynamicEventGroup(
                    "ControllerAuthorization",
                    delegate(string prefix, string controllerSid, IEventLogManager manager)
                    {
                        manager.AddEventGroup(
                            EventLogGroup.PerControllerAuthorization(controllerSid));
                    });
            }
        }

        /// <summary>
        /// Initializes and starts the specified service.
        /// </summary>
        /// <param name="serviceId">The service to start.</param>
        private ServiceHost InitAndStartWcfService(ServiceId serviceId)
        {
            // Launcher and StackController are hosted as existing instances, so WCF routes every
            // call to that one object. The other three are hosted by type after a static
            // Initialize gives them the cache, because WCF creates their instances itself.
            ServiceHost serviceHost = null;
            try
            {
                bool shouldAddAuthorisationManager = true;
                Log.TraceMsg("Setting up {0} WCF service", serviceId);
                switch (serviceId)
                {
                    case ServiceId.Launcher:
                        serviceHost = new ServiceHost(workerStateCache.Launcher);
                        break;
                    case ServiceId.ConfigurationManager:
                        ConfigurationManagerService.Initialize(workerStateCache);
                        serviceHost = new ServiceHost(typeof(ConfigurationManagerService));
                        break;
                    case ServiceId.SessionManager:
                        SessionManager.Initialize(workerStateCache);
                        serviceHost = new ServiceHost(typeof(SessionManager));
                        break;
                    case ServiceId.DataQueryService:
                        DataQueryService.Initialize(workerStateCache);
                        serviceHost = new ServiceHost(typeof(DataQueryService));
                        break;
                    case ServiceId.StackController:
                        shouldAddAuthorisationManager = false; // this service is internal
                        serviceHost = new ServiceHost(workerStateCache.StackController);
                        break;
                    default:
                        Log.TraceErr("Unknown ServiceId: {0}", serviceId);
                        break;
                }

                // Every host except StackController gets the farm's authorization manager, which
                // reports refused callers through UnauthorizedUserHandler.
                if (shouldAddAuthorisationManager)
                {
                    Log.TraceMsg("Adding authorization manager to service: {0}", serviceId);
                    serviceHost.Authorization.ServiceAuthorizationManager = this.AuthorizationManager;
                }

                serviceHost.Open();

                if (serviceId == ServiceId.StackController)
                {
                    // Initialize runs only after the host is open. ClosedownService calls
                    // Uninitialize before it closes the host.
                    workerStateCache.StackController.Initialize();
                }
            }
            catch (Exception)
            {
                //Unable to start the service, so clean up ServiceHost
                if (serviceHost != null)
                {
                    // A host that failed to open or initialize is aborted and not returned, so it
                    // never enters serviceHosts. The exception goes up to
                    // DoAgentFoundBaseOUOrSomeWcfServicesStarted.
                    serviceHost.Abort();
                }

                throw;
            }
            return serviceHost;

        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void WorkerStateCacheDataChangedHandler(DataStoreEventArgs e)
        {
            Log.TraceEntryExit("WorkerStateCacheDataChangedHandler() - WorkerId: '{0}', EventKeyElement: {1}, Type: {2}", e.WorkerId, e.EventKeyElement, e.Type);

            // Does nothing when there is no registry key. Otherwise it re-queries all the state
            // values, writes each recognized one under the writable State subkey, then deletes any
            // known value that was not written. The registry therefore mirrors the current data
            // rather than keeping old entries.
            if (workerStateCache.RegistryKey != null)
            {
                Log.TraceMsg("WorkerStateCacheDataChangedHandler() - QueryData");

                var workerStateDictionary = workerStateCache.QueryData(WorkerStateCacheQuery);

                var seenNames = new Dictionary<string, bool>();

                using (var stateKey = workerStateCache.RegistryKey.OpenSubKey("State", true))
                {
                    foreach (var workerState in workerStateDictionary)
                    {
                        var value = workerState.Value;
                        string vName;

                        // Values are stored as strings unless a case below says otherwise.
                        RegistryValueKind vKind = RegistryValueKind.String;
                        try
                        {
                            switch (workerState.Key)
                            {
                                case "Workstation.StateValues.DesktopId":
                                    vName = "DesktopId";
                                    break;
                                case "Workstation.StateValues.ProductLicenseName":
                                    vName = "ProductLicenseName";
                                    break;
                                case "Workstation.StateValues.ProductEdition":
                                    vName = "ProductEdition";
                                    break;
                                case "Workstation.StateValues.LicensingModel":
                                    vName = "LicensingModel";
                                    break;
                                case "Workstation.StateValues.LicenseBurnInDate":
                                    vName = "LicenseBurnInDate";
                                    break;
                                case "Workstation.StateValues.HasValidLicense":
                                    // Booleans are stored as DWORD 1 or 0. If the value is not a
                                    // bool, the cast throws and the catch skips the item. Its name
                                    // never reaches seenNames, so the cleanup below deletes the
                                    // old registry value.
                                    value = (bool)workerState.Value ? 1 : 0;
                                    vKind = RegistryValueKind.DWord;
                                    vName = "HasValidLicense";
                                    break;
                                case "Workstation.StateValues.LicenseServerName":
                                    vName = "LicenseServerName";
                                    break;
                                case "Workstation.StateValues.LicenseServerPort":
                                    // The port is unboxed as an int and stored as a DWORD; a value
                                    // of another type throws and is skipped like the boolean case.
                                    value = (int)workerState.Value;
                                    vKind = RegistryValueKind.DWord;
                                    vName = "LicenseServerPort";
                                    break;
                                case "Workstation.StateValues.DesktopGroup":
                                    // The data key DesktopGroup is stored under the registry name
                                    // DesktopGroupName, which is why the cleanup list uses that
                                    // name.
                                    vName = "DesktopGroupName";
                                    break;
                                case "Workstation.StateValues.FarmName":
                                    vName = "FarmName";
                                    break;
                                case "Workstation.StateValues.DesktopGroupId":
                                    vName = "DesktopGroupId";
                                    break;
                                case "Workstation.StateValues.FarmId":
                                    vName = "FarmId";
                                    break;
                                case "Workstation.StateValues.Protocol":
                                    vName = "Protocol";
                                    break;
                                default:
                                    Log.TraceMsg("Unrecognised worker state data entry '{0}' - ignored", workerState.Key);
                                    // The continue applies to the foreach, so unknown keys are
                                    // neither written nor marked as seen.
                                    continue;
                            }

                            Log.TraceMsg("setting registry state entry '{0}' to '{1}'", vName, value);
                            // The name is marked before SetValue, so a value whose write fails
                            // still counts as seen and is not deleted by the cleanup.
                            seenNames[vName] = true;
                            stateKey.SetValue(vName, value, vKind);
                        }
                        catch (Exception e1)
                        {
                            Log.TraceMsg("Exception during handling of worker state item '{0}' : \n{1}", workerState.Key, e1);
                        }
                    }

                    // cleanup stale reg entries
                    foreach (var dataName in
                        new[] {"DesktopId", "ProductLicenseName", "ProductEdition", "LicensingModel",
                            "LicenseBurnInDate", "HasValidLicense", "LicenseServerName", "LicenseServerPort",
                            "DesktopGroupName", "FarmName", "DesktopGroupId", "FarmId", "Protocol"})
                    {
                        // For example, if the store no longer returns FarmId, FarmId is missing
                        // from seenNames and an existing FarmId value is deleted. Values already
                        // absent are left alone.
                        if (!seenNames.ContainsKey(dataName))
                        {
                            try
                            {
                                if (stateKey.GetValue(dataName) != null)
                                {
                                    Log.TraceMsg("deleting registry state entry '{0}'", dataName);
                                    stateKey.DeleteValue(dataName);
                                }
                            }
                            catch (Exception e1)
                            {
                                // A failure on one entry is traced and the remaining names are
                                // still checked.
                                Log.TraceMsg("Exception during handling of registry entry '{0}' : \n{1}", dataName, e1);
                            }
                        }
                    }
                }
            }

            Log.TraceEntryExit("WorkerStateCacheDataChangedHandler() - exit");
        } 
    }
}
