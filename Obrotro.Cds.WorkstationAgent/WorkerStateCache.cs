using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel.Description;
using System.Threading;
using System.Xml;
using Obrotro.Cds.ADSupport;
using Obrotro.Cds.CdsController.DynamicDataStore;
using Obrotro.Cds.CdsUtilities;
using Obrotro.Cds.CdsUtilities.EventLogManagement;

namespace Obrotro.Cds.WorkstationAgent
{
    /// <summary>
    /// Represents the Worker's world view.
    /// </summary>
    /// <remarks>
    /// <para />
    /// <para />
    /// This implements the <see cref="IDisposable"/> interface. When implementing
    /// this interface it is important to ensure its finaliser function also releases
    /// resources.  Failure to do so can lead to serious resource leaks.<para />
    /// <para />
    /// The class is used to encapsulate the data required by a Worker instance.
    /// It stores Monitor instance, stack controller instance, controller connection factory instance
    /// etc.... and exposes methods to access and manipulate these stored objects.<para />
    /// <para />
    /// The class also exposes the configuration settings through public properties.<para /> 
    /// <para />
    /// Also stores objects within a dynamic data store that is instance of
    /// <see cref="IDataStore" />.<para />
    /// <para />
    /// Several properties available on this class are defined as interface implementations:<para />
    /// <list type="bullet">
    ///   <item>
    ///     <description>
    ///     <see cref="BaseOUGuid"/>
    ///     </description>
    ///   </item>
    ///   <item>
    ///     <description>
    ///     <see cref="ControllerChannelFactory"/>
    ///     </description>
    ///   </item>
    ///   <item>
    ///     <description>
    ///     <see cref="ComputerDnsName"/>
    ///     </description>
    ///   </item>
    /// </list>
    /// <para />
    /// A thread-unsafe class
    /// </remarks>
    public class WorkerStateCache : IWorkerStateCache, IDisposable
    {
        #region Fields

        private string serverConnectionWorkerId;
        private IWorkerMonitor monitor;
        private IStackController stackController;
        private IADSupportProvider adProvider;
        private IDataStore dataStore;
        private IControllerConnectionFactory controllerChannelFactory;
        private List<ServiceDescription> workerServices;
        private ILauncher launcher;
        private ISessionIdentityReceiver sessionIdentityReceiver;
        private IServerConnectionManager serverConnectionManager;
        private IEventLogManager eventLogManager;
        private bool m_disposed = false; // To detect redundant calls

        /// <summary>
        /// Maps a session id to that session's policy settings. It is a plain Dictionary with no
        /// locking, in line with this class not being thread-safe.
        /// </summary>
        private Dictionary<string /*IcaSession.Detail.SessionID*/, XmlElement /*Policy Settings*/> m_sessionToConfiguration = new Dictionary<string, XmlElement>();

        // From Registry
        private static readonly string[] installedProtocolsDefaults = new string[] { "ICA", "RDP" };
        /// <summary>
        /// Not readonly, because the Check methods open these lazily when the constructor was given
        /// null.
        /// </summary>
        private IRegistryKey registryKey;
        private IRegistryKey policyRegistryKey;
        /// <summary>
        /// Readonly and set only in the constructor, from whichever keys were passed in then.
        /// </summary>
        private readonly IRegistryKey eventLogRegistryKey;
        private readonly IRegistryKey policyEventLogRegistryKey;
        /// <summary>
        /// Limits logging of policy key failures to the first one, since the open is retried on
        /// each settings read.
        /// </summary>
        private bool policyRegistryErrorLogged;
        private ReadOnlyCollection<string> hardCodedControllers = null;
        private ReadOnlyCollection<string> hardCodedSids = null;
        private bool endpointPatternQueried = false;
        private string endpointPattern = null;
        private ReadOnlyCollection<string> installedProtocols = null;
        private const bool DEFAULT_RESYNC_TIME_ON_FAILED_REGISTER = true;
        private bool resynchroniseTime;
        private bool resynchroniseTimeQueried;
        /// <summary>
        /// For each nullable flag, null means "not yet read". The first get reads the registry, and
        /// the value then holds for the life of this instance.
        /// </summary>
        private bool? m_suppressServiceStartupMessages;
        private bool? m_suppressObtainedControllerListMessages;
        private bool? m_suppressNotRegisteredWithAnyControllerMessages;
        private bool? m_suppressPerControllerRegistrationMessages;
        private bool? m_suppressPerControllerNameResolutionMessages;
        private bool? m_suppressPerControllerUnauthorizedMessages;
        private bool? m_suppressBrokeredSessionStatusMessages;
        private bool? m_suppressPorticaConnectionStatusMessages;
        /// <summary>
        /// Null until first requested, then read once and kept.
        /// </summary>
        private TimeBasedSuppressConfig m_unauthorizedControllerTimeBasedConfig;
        private TimeBasedSuppressConfig m_perControllerRegistrationTimeBasedConfig;

        private const int DEFAULT_START_UP_RETRY_DELAY_SECONDS = 600;
        private const int DEFAULT_MAX_START_UP_RETRY_DELAY_DELTA_SECONDS = 240;
        private const int DEFAULT_MAX_REGISTRATION_RETRY_PERIOD_SECONDS = 600;
        /// <summary>
        /// Thread count handed to DataStore.Init in the constructor.
        /// </summary>
        private const int NumberOfThreadInDataStore = 1;

        private string m_baseOUGuid;

        /// <summary>
        /// Worker name under which all of this instance's data is kept in the shared store; it is
        /// registered in the constructor.
        /// </summary>
        private const string THIS_WORKER = "ThisWorker";


        // bug 411960: Control which event log items get suppressed and when they do their buffered logging
        private const int c_defaultSuppressThresholdCount = 3;
        private const int c_defaultThresholdWindowDurationInMinutes = 2;
        private const int c_defaultRemoveSuppressQuietDurationInMinutes = 10;

        #endregion

        #region Constructor

        /// <summary>
        /// Create an instance and set member variables
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Do not want failing to read event log registry key to kill the service")]
        public WorkerStateCache(IRegistryKey registryKey, IRegistryKey policyRegistryKey)
        {
            this.registryKey = registryKey;
            this.policyRegistryKey = policyRegistryKey;

            try
            {
                if (registryKey != null)
                {
                    this.eventLogRegistryKey = registryKey.OpenSubKey("EventLogControl");
                }
            }
            catch (Exception ex)
            {
                Log.TraceMsg("Cannot open or failed to find Event Log Control registry key. Error Details {0}", ex);
            }

            try
            {
                if (policyRegistryKey != null)
                {
                    this.policyEventLogRegistryKey = policyRegistryKey.OpenSubKey("EventLogControl");
                }
            }
            catch (Exception ex)
            {
                Log.TraceMsg("Cannot open or failed to find Policy Event Log Control registry key. Error Details: {0}",
                             ex);
            }

            // These two keys are fixed here and never reopened. When neither was available at
            // construction, every event control setting uses its default for the life of this
            // instance, because CheckForRegistryKey does not reach these fields.
            if (this.eventLogRegistryKey == null && this.policyEventLogRegistryKey == null)
            {
                Log.TraceMsg("Event log control registry key is not present, so defaults will be used");
            }

            // The cache works against the shared DataStore.Instance after initialising it with one
            // thread, rather than keeping a store of its own.
            DataStore.Init(NumberOfThreadInDataStore);
            this.dataStore = DataStore.Instance;
            // Registers, with no initial entries, the worker name that every data call below
            // passes.
            dataStore.AddWorkerRegistration(THIS_WORKER, new DataEntry[0], 0);
            this.workerServices = new List<ServiceDescription>();
        }

        #endregion

        #region Properties

        // Farm configuration/preferences

        /// <summary>
        /// String GUID of the base OU
        /// </summary>
        public string OrganizationalUnitGuid
        {
            get
            {
                CheckForPolicyRegistryKey();
                CheckForRegistryKey();

                // The policy FarmGUID wins only when non-empty. Otherwise the machine value is
                // returned as is, which may itself be empty, or null if not a string. Nothing is
                // cached.
                if (policyRegistryKey != null)
                {
                    string baseOUGuid = policyRegistryKey.GetValue("FarmGUID")as string;
                    if (!string.IsNullOrEmpty(baseOUGuid))
                    {
                        return baseOUGuid;
                    }
                }

                if (registryKey == null)
                {
                    return null;
                }
                return registryKey.GetValue("FarmGUID") as string;
            }
        }

        /// <summary>
        /// Get setting to enable/disable sebsequent domain name lookups when using the ServerLocator approach
        /// </summary>
        public bool SupportMultipleForestEnvironment
        {
            get
            {
                CheckForPolicyRegistryKey();
                CheckForRegistryKey();

                // A policy value decides when present. An absent or non-integer policy value falls
                // through to the machine key, as the other settings here do.
                if (policyRegistryKey != null)
                {
                    int? value = policyRegistryKey.GetValue("SupportMultipleForest") as int?;
                    if (value != null)
                    {
                        return value.Value != 0;
                    }
                }

                if (registryKey != null)
                {
                    int? value = registryKey.GetValue("SupportMultipleForest") as int?;
                    return value != null && value.Value != 0;
                }

                return false;
            }
        }

        /// <summary>
        /// Get the list controllers to do registration in the one forest environment.
        /// </summary>
        public ReadOnlyCollection<string> HardCodedControllers
        {
            get
            {
                // Null doubles as "not yet read". An empty or missing value returns null without
                // caching, so the registry is read again on every call until a list is configured.
                // Once built, the list is kept for the life of this instance.
                if (hardCodedControllers == null)
                {
                    CheckForPolicyRegistryKey();
                    CheckForRegistryKey();

                    string controllerList = null;
                    if (policyRegistryKey != null)
                    {
                        controllerList = policyRegistryKey.GetValue("ListOfDDCs") as string;
                    }
                    if (string.IsNullOrEmpty(controllerList) && registryKey != null)
                    {
                        controllerList = registryKey.GetValue("ListOfDDCs") as string;
                    }
                    if (string.IsNullOrEmpty(controllerList))
                    {
                        return null;
                    }

                    List<string> controllers = new List<string>();
                    // Only spaces separate names. Runs of spaces produce no empty entries, and
                    // Trim strips other whitespace such as tabs at the ends, so "ddc1  ddc2\t"
                    // gives "ddc1" and "ddc2". A tab between two names leaves them as one entry,
                    // and duplicates are kept.
                    foreach (string controllerName in controllerList.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        controllers.Add(controllerName.Trim());
                    }
                    
                    hardCodedControllers = new ReadOnlyCollection<string>(controllers);
                    // In current context ReadOnlyCollection only limit adding and removing elements from the collection, but
                    // cannot avoid the element in list being modified.
                }

                return hardCodedControllers;
            }
        }

        /// <summary>
        /// Get the list of user sid in the one forest environment.
        /// </summary>
        public ReadOnlyCollection<string> HardCodedSids
        {
            get
            {
                // Same caching rule as HardCodedControllers: null means not yet read, and an empty
                // value is not cached.
                if (hardCodedSids == null)
                {
                    CheckForPolicyRegistryKey();
                    CheckForRegistryKey();

                    string sidList = null;
                    if (policyRegistryKey != null)
                    {
                        sidList = policyRegistryKey.GetValue("ListOfSIDs") as string;
                    }
                    if (string.IsNullOrEmpty(sidList) && registryKey != null)
                    {
                        sidList = registryKey.GetValue("ListOfSIDs") as string;
                    }
                    if (string.IsNullOrEmpty(sidList))
                    {
                        return null;
                    }

                    List<string> sids = new List<string>();
                    // Same space-only splitting as the controller list.
                    foreach (string sid in sidList.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        sids.Add(sid.Trim());
                    }
                    
                    hardCodedSids = new ReadOnlyCollection<string>(sids);
                    // In current context ReadOnlyCollection only limit adding and removing elements from the collection, but
                    // cannot avoid the element in list being modified.
                }

                return hardCodedSids;
            }
        }

        /// <summary>
        /// Get the IP address pattern of registrar in current environment.
        /// </summary>
        public string EndpointPattern
        {
            get
            {
                // A separate flag is needed because null is a legitimate cached outcome. The
                // pattern is read once even when neither key has it, and later registry changes
                // are not seen.
                if (endpointPatternQueried == false)
                {
                    CheckForPolicyRegistryKey();
                    CheckForRegistryKey();

                    if (policyRegistryKey != null)
                    {
                        endpointPattern = policyRegistryKey.GetValue("RegistrarEndpointPattern") as string;
                    }
                    // An empty policy value falls through to the machine key.
                    if (string.IsNullOrEmpty(endpointPattern) && registryKey != null)
                    {
                        endpointPattern = registryKey.GetValue("RegistrarEndpointPattern") as string;
                    }

                    endpointPatternQueried = true;
                }

                return endpointPattern;
            }
        }

        public int StartupRetryDelayInSeconds
        {
            get
            {
                CheckForRegistryKey();

                // Only the machine key is read here, never the policy key, and the value is
                // re-read on every call. A missing or non-integer value gives 600 seconds (10
                // minutes). Any integer, including zero or a negative one, is passed through
                // unchanged.
                int result = DEFAULT_START_UP_RETRY_DELAY_SECONDS;
                if (registryKey != null)
                {
                    int? i = registryKey.GetValue("StartUpRetryDelaySec", DEFAULT_START_UP_RETRY_DELAY_SECONDS
                        ) as int?;
                    if (i.HasValue)
                    {
                        result = i.Value;
                    }
                }

                return result;
            }
        }


        public int MaxStartupRetryDelayDeltaInSeconds
        {
            get
            {
                CheckForRegistryKey();

                // Same rules as StartupRetryDelayInSeconds; the default is 240 seconds (4
                // minutes).
                int result = DEFAULT_MAX_START_UP_RETRY_DELAY_DELTA_SECONDS;
                if (registryKey != null)
                {
                    int? i = registryKey.GetValue("MaxStartUpRetryDelayDeltaSec",
                        DEFAULT_MAX_START_UP_RETRY_DELAY_DELTA_SECONDS) as int?;
                    if (i.HasValue)
                    {
                        result = i.Value;
                    }
                }

                return result;
            }
        }

        public int MaxRegistrationRetryPeriodInSeconds
        {
            get
            {
                CheckForRegistryKey();

                // Same rules as StartupRetryDelayInSeconds; the default is 600 seconds (10
                // minutes).
                int result = DEFAULT_MAX_REGISTRATION_RETRY_PERIOD_SECONDS;
                if (registryKey != null)
                {
                    int? i = registryKey.GetValue("MaxRegistrationRetryPeriodSec",
                        DEFAULT_MAX_REGISTRATION_RETRY_PERIOD_SECONDS) as int?;
                    if (i.HasValue)
                    {
                        result = i.Value;
                    }
                }

                return result;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Missing registry entry or registry object should not stop the VDA's existing protocols (ICA, RDP).")]
        public ReadOnlyCollection<string> GetInstalledProtocols
        {
            get
            {
                // The list is read once and cached, defaults included. With no machine key, no
                // Protocols subkey or no ProtocolsInUse value it is ICA and RDP. Only the machine
                // key is consulted.
                if (installedProtocols == null)
                {
                    String[] protocols = installedProtocolsDefaults;

                    CheckForRegistryKey();
                    if (registryKey != null)
                    {
                        using (IRegistryKey protocolsKey = registryKey.OpenSubKey("Protocols", false))
                        {
                            if (protocolsKey != null)
                            {
                                // A value of another type than a multi-string keeps the defaults.
                                protocols = protocolsKey.GetValue("ProtocolsInUse", installedProtocolsDefaults) as String[] ?? installedProtocolsDefaults;
                            }
                        }
                    }
                    // Copying into a new List means the cached wrapper never wraps the static
                    // defaults array itself.
                    installedProtocols = new List<string>(protocols).AsReadOnly();
                    // Return a read-only wrapper around the enumerated protocols from the registry
                }

                // Logs on every call, whether or not the list was already cached.
                Log.TraceMsg("ProtocolKey list: {0}", installedProtocols);
                return installedProtocols;
            }
        }


        public string GetProtocolAssemblyFile(String protocolName)
        {
            // Returns the empty string when the machine key, the Protocols subkey or the
            // protocol's own subkey is missing. Nothing is cached, so each call reopens the keys.
            string assemblyFile = string.Empty;

            CheckForRegistryKey();
            if (registryKey != null)
            {
                using (IRegistryKey protocolsKey = registryKey.OpenSubKey("Protocols", false))
                {
                    if (protocolsKey != null)
                    {
                        using (IRegistryKey protocolKey = protocolsKey.OpenSubKey(protocolName, false))
                        {
                            if (protocolKey != null)
                            {
                                // A direct cast, so an AssemblyFile value that is not a string
                                // throws instead of leaving the empty string.
                                assemblyFile = (string)protocolKey.GetValue("AssemblyFile");
                            }
                        }
                    }
                }
                Log.TraceEntryExit("Installed protocol's ssembly file spec '{0}'", assemblyFile);
            }

            return assemblyFile;
        }

        /// <summary>
        /// Get the flag to re-sync the time after a registration fails, if needed.
        /// </summary>
        /// <remarks>
        /// Retrieve the configuration setting value from the registry and cache it
        /// for future use. In cases where the config value doesn't exist, use the
        /// default constant. If config value exists but is not an integer, get an
        /// exception back when trying to cast it to a nullable int.
        /// </remarks>
        public bool ResynchroniseTimeOnFailedRegister
        {
            get
            {
                // Read once and cached. Policy wins, and the machine key is read only when the
                // policy value is absent or not an integer. The as-cast treats a non-integer value
                // like an absent one rather than throwing. Any non-zero integer means true, and
                // with neither value set the result is true.
                if (!this.resynchroniseTimeQueried)
                {
                    this.CheckForPolicyRegistryKey();
                    this.CheckForRegistryKey();

                    int? value = null;
                    if (this.policyRegistryKey != null)
                    {
                        value = this.policyRegistryKey.GetValue(
                            "ResyncTimeOnFailedRegister") as int?;
                    }
                    if (value == null && this.registryKey != null)
                    {
                        value = this.registryKey.GetValue(
                            "ResyncTimeOnFailedRegister") as int?;
                    }
                    if (value != null)
                    {
                        this.resynchroniseTime = value.Value == 0 ? false : true;
                    }
                    else
                    {
                        this.resynchroniseTime = DEFAULT_RESYNC_TIME_ON_FAILED_REGISTER;
                    }
                    this.resynchroniseTimeQueried = true;
                }
                return this.resynchroniseTime;
            }
        }

        /// <summary>
        /// Provide internal access to the private registry key member
        /// variable for the derived test class.
        /// </summary>
        internal IRegistryKey RegistryKey
        {
            // May be null until a settings getter has called CheckForRegistryKey.
            get { return this.registryKey; }
        }

        /// <summary>
        /// Provide access to EventLogManager for whatever usage needed
        /// </summary>
        public IEventLogManager EventLogManager
        {
            get { return eventLogManager; }
            set { eventLogManager = value; }
        }

        private static TimeBasedSuppressConfig ConstructDefaultTimeBasedConfig()
        {
            // Builds a new instance on each call (threshold 3, 2-minute window, 10-minute quiet
            // duration), so callers that change one do not affect another.
            return new TimeBasedSuppressConfig(c_defaultSuppressThresholdCount,
                TimeSpan.FromMinutes(c_defaultThresholdWindowDurationInMinutes),
                TimeSpan.FromMinutes(c_defaultRemoveSuppressQuietDurationInMinutes));
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "We want to fail silently and use the default instead. Logging the error is enought")]
        private static bool TryReadBooleanFromEventRegistry(IRegistryKey eventLogControlRegistryKeyRoot,
                                                              string eventGroupKeyName, bool defaultValue,
                                                              out bool result)
        {
            bool success = false;
            result = defaultValue;

            try
            {
                if (eventLogControlRegistryKeyRoot != null)
                {
                    // If OpenSubKey yields null for a missing group, the GetValue call below
                    // throws. The catch logs it and the method reports failure, which sends the
                    // caller on to the next source.
                    using (IRegistryKey subkey = eventLogControlRegistryKeyRoot.OpenSubKey(eventGroupKeyName))
                    {
                        int? i = subkey.GetValue("SuppressRepeatedMessage") as int?;
                        if (i != null)
                        {
                            result = i.Value == 0 ? false : true;
                            Log.TraceMsg("Obtained value {0} for registry value {1}\\{2}", result, subkey,
                                         "SuppressRepeatedMessage");
                        }
                        // Success only means the event group subkey was opened. If
                        // SuppressRepeatedMessage is absent or not an integer, it still returns
                        // true with the default, so an existing but empty policy subkey stops the
                        // caller from falling back to the non-policy key.
                        success = true;
                    }
                }
            }
            catch (Exception e)
            {
                Log.TraceMsg("Cannot read registry key {0}\\{1}, Error details {2}", eventLogControlRegistryKeyRoot,
                             eventGroupKeyName, e);
            }

            return success;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "We want to fail silently and use the default instead. Logging the error is enought")]
        private static bool TryReadTimeBasedSuppressConfigFromEventRegistry(IRegistryKey eventLogControlRegistryKeyRoot,
                                                                              string eventGroupKeyName,
                                                                              TimeBasedSuppressConfig defaultValue,
                                                                              out TimeBasedSuppressConfig result)
        {
            bool success = false;
            // result is the very object passed as defaultValue, so the property writes below
            // change that instance in place rather than a copy.
            result = defaultValue;

            try
            {
                if (eventLogControlRegistryKeyRoot != null)
                {
                    using (IRegistryKey subkey = eventLogControlRegistryKeyRoot.OpenSubKey(eventGroupKeyName))
                    {
                        int? i = subkey.GetValue("SuppressThresholdCount",
                                                 c_defaultSuppressThresholdCount) as int?;
                        if (i != null)
                        {
                            result.SuppressThresholdCount = i.Value;
                        }

                        i = subkey.GetValue("ThresholdWindowDurationMinutes",
                                            c_defaultThresholdWindowDurationInMinutes) as int?;
                        if (i != null)
                        {
                            // Registry values are whole minutes, so 2 becomes a 00:02:00 window.
                            result.ThresholdWindowDuration = TimeSpan.FromMinutes(i.Value);
                        }

                        i = subkey.GetValue("UnsuppressQuietDurationMinutes",
                                            c_defaultRemoveSuppressQuietDurationInMinutes) as int?;
                        if (i != null)
                        {
                            result.RemoveSuppressQuietDuration = TimeSpan.FromMinutes(i.Value);
                        }

                        // As with the boolean read, true means the subkey was opened. Each of the
                        // three values keeps its own default when not set, so setting only
                        // SuppressThresholdCount = 5 gives 5, a 2-minute window and a 10-minute
                        // quiet duration.
                        success = true;
                    }
                }
            }
            catch (Exception e)
            {
                Log.TraceMsg("Cannot read registry key {0}\\{1}, Error details {2}", eventLogControlRegistryKeyRoot,
                             eventGroupKeyName, e);
            }

            return success;
        }

        /// <summary>
        /// registryKey here is the event group subkey name and hides the field of the same name.
        /// Sources are tried in order: the policy event control key, the non-policy key, then
        /// defaultValue.
        /// </summary>
        private bool ReadBooleanEventControlConfig(string registryKey, string settingsName, bool defaultValue)
        {
            bool result = defaultValue;

            Log.TraceMsg("{0} not yet determined; reading from registry", settingsName);

            // The out parameter always receives at least defaultValue, so a failed attempt leaves
            // result at the default before the next one.
            if (TryReadBooleanFromEventRegistry(this.policyEventLogRegistryKey, registryKey, defaultValue, out result))
            {
                Log.TraceMsg("Setting {0} to {1} from policy based settings", settingsName, result);
            }
            else if (TryReadBooleanFromEventRegistry(this.eventLogRegistryKey, registryKey, defaultValue, out result))
            {
                Log.TraceMsg("Setting {0} to {1} from non-policy settings", settingsName, result);
            }
            else
            {
                Log.TraceMsg("Setting {0} to default {1}", settingsName, result);
            }

            return result;
        }

        /// <summary>
        /// Same source order as the boolean read, applied to the three time-based values.
        /// </summary>
        private TimeBasedSuppressConfig ReadTimeBasedEventControlConfig(string registryKey, string settingsName)
        {
            TimeBasedSuppressConfig result = ConstructDefaultTimeBasedConfig();

            // Each attempt gets its own fresh default because the try method writes registry
            // values straight into the instance it receives. A policy read that fails partway then
            // leaves no partial values behind for the non-policy attempt or for the final default.
            if (TryReadTimeBasedSuppressConfigFromEventRegistry(this.policyEventLogRegistryKey, registryKey,
                                                                ConstructDefaultTimeBasedConfig(), out result))
            {
                Log.TraceMsg("Setting {0} to {1} from policy based settings", settingsName, result);
            }
            else if (TryReadTimeBasedSuppressConfigFromEventRegistry(this.eventLogRegistryKey, registryKey,
                                                                     ConstructDefaultTimeBasedConfig(), out result))
            {
                Log.TraceMsg("Setting {0} to {1} from non-policy settings", settingsName, result);
            }
            else
            {
                Log.TraceMsg("Setting {0} to defulat {1}", settingsName, result);
            }

            return result;
        }

        /// <summary>
        /// Get to suppress service startup message
        /// </summary>
        /// <remarks>
        /// Defaulted to TRUE
        /// </remarks>
        public bool SuppressServiceStartupMessages
        {
            get
            {
                if (this.m_suppressServiceStartupMessages == null)
                {
                    this.m_suppressServiceStartupMessages = ReadBooleanEventControlConfig("ServiceStartUp",
                                                                                          "Suppress Service Startup Messages Configuration",
                                                                                          true);
                }
                return this.m_suppressServiceStartupMessages.Value;
            }
        }

        /// <summary>
        /// Get to suppress controller list message
        /// </summary>
        /// <remarks>
        /// Defaulted to TRUE
        /// </remarks>
        public bool SuppressObtainedControllerListMessages
        {
            get
            {
                if (this.m_suppressObtainedControllerListMessages == null)
                {
                    this.m_suppressObtainedControllerListMessages =
                        ReadBooleanEventControlConfig("ObtainingControllerList",
                                                      "Suppress Obtained Controller List Messages Configuration", true);
                }
                return this.m_suppressObtainedControllerListMessages.Value;
            }
        }

        /// <summary>
        /// Get to suppress failed to register with any controller message
        /// </summary>
        /// <remarks>
        /// Defaulted to TRUE
        /// </remarks>
        public bool SuppressFailedToRegisterWithAnyControllerMessages
        {
            get
            {
                if (this.m_suppressNotRegisteredWithAnyControllerMessages == null)
                {
                    // Shares the Registration subkey with the per-controller registration flag and
                    // its time-based config. The SuppressRepeatedMessage value there feeds both
                    // boolean flags.
                    this.m_suppressNotRegisteredWithAnyControllerMessages =
                        ReadBooleanEventControlConfig("Registration",
                                                      "Suppress Failed to registry with any controller messages Configuration",
                                                      true);
                }
                return this.m_suppressNotRegisteredWithAnyControllerMessages.Value;
            }
        }

        /// <summary>
        /// Get to suppress per controller registration message
        /// </summary>
        /// <remarks>
        /// Defaulted to TRUE
        /// </remarks>
        public bool SuppressPerControllerRegistrationMessages
        {
            get
            {
                if (this.m_suppressPerControllerRegistrationMessages == null)
                {
                    // Reads the same Registration\SuppressRepeatedMessage value as
                    // SuppressFailedToRegisterWithAnyControllerMessages, so one registry setting
                    // drives both flags.
                    this.m_suppressPerControllerRegistrationMessages =
                        ReadBooleanEventControlConfig("Registration",
                                                      "Suppress per controler registration messages Configuration",
                                                      true);
                }
                return this.m_suppressPerControllerRegistrationMessages.Value;
            }
        }

        /// <summary>
        /// Gets the time based suppress configuration for per controller registration messages
        /// </summary>
        public TimeBasedSuppressConfig PerControllerRegistrationTimeBasedSuppressConfig
        {
            get
            {
                if (this.m_perControllerRegistrationTimeBasedConfig == null)
                {
                    this.m_perControllerRegistrationTimeBasedConfig =
                        ReadTimeBasedEventControlConfig("Registration",
                                                        "Suppress per controler registration messages Configuration");
                }
                return this.m_perControllerRegistrationTimeBasedConfig;
            }
        }

        /// <summary>
        /// Get to suppress per controller name resolution message
        /// </summary>
        /// <remarks>
        /// Defaulted to TRUE
        /// </remarks>
        public bool SuppressPerControllerNameResolutionMessages
        {
            get
            {
                if (this.m_suppressPerControllerNameResolutionMessages == null)
                {
                    this.m_suppressPerControllerNameResolutionMessages =
                        ReadBooleanEventControlConfig("ControllerDNSResolution",
                                                      "Suppress per controller name resolution messages Configuration",
                                                      true);
                }
                return this.m_suppressPerControllerNameResolutionMessages.Value;
            }
        }

        /// <summary>
        /// Get to suppress per controller authorization message
        /// </summary>
        /// <remarks>
        /// Defaulted to TRUE
        /// </remarks>
        public bool SuppressPerControllerAuthorizationMessages
        {
            get
            {
                if (this.m_suppressPerControllerUnauthorizedMessages == null)
                {
                    this.m_suppressPerControllerUnauthorizedMessages =
                        ReadBooleanEventControlConfig("UnauthorizedController",
                                                      "Suppress per controller authorization messages Configuration",
                                                      true);
                }
                return this.m_suppressPerControllerUnauthorizedMessages.Value;
            }
        }

        /// <summary>
        /// Gets the time based suppress configuration for per controller unauthorized messages
        /// </summary>
        public TimeBasedSuppressConfig ControllerAuthorizationTimeBasedSuppressConfig
        {
            get
            {
                if (this.m_unauthorizedControllerTimeBasedConfig == null)
                {
                    this.m_unauthorizedControllerTimeBasedConfig =
                        ReadTimeBasedEventControlConfig("UnauthorizedController",
                                                        "Time based per controler authorization messages suppression configuration");
                }
                return this.m_unauthorizedControllerTimeBasedConfig;
            }
        }


        /// <summary>
        /// Get to suppress brokered session messages
        /// </summary>
        /// <remarks>
        /// Defaulted to FALSE
        /// </remarks>
        public bool SuppressBrokeredSessionMessages
        {
            get
            {
                if (this.m_suppressBrokeredSessionStatusMessages == null)
                {
                    // The only suppression flag here whose default is false.
                    this.m_suppressBrokeredSessionStatusMessages =
                        ReadBooleanEventControlConfig("BrokeredSessionState",
                                                      "Suppress brokered session messages Configuration", false);
                }

                return this.m_suppressBrokeredSessionStatusMessages.Value;
            }
        }

        /// <summary>
        /// Get to suppress Portica connection status messages
        /// </summary>
        /// <remarks>
        /// Defaulted to TRUE
        /// </remarks>
        public bool SuppressPorticaConnectionStatusMessages
        {
            get
            {
                if (this.m_suppressPorticaConnectionStatusMessages == null)
                {
                    this.m_suppressPorticaConnectionStatusMessages =
                        ReadBooleanEventControlConfig("PortIcaConnection",
                                                      "Suppress Portica connection status messages Configuration",
                                                      true);
                }
                return this.m_suppressPorticaConnectionStatusMessages.Value;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Clear session configuration information
        /// </summary>
        /// <remarks>
        /// Clear configuration of session after the completionof a particular session
        /// </remarks>
        public void ClearPolicyConfiguration(string session)
        {
            // Unknown sessions are ignored, and a null session throws from the dictionary.
            if (m_sessionToConfiguration.ContainsKey(session))
            {
                bool removed = m_sessionToConfiguration.Remove(session);
                Log.TraceMsg("Success is <{1}> for the removal of PolicyConfiguration in the WorkerStateCache for session<{0}>.", session, removed);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes", MessageId = "System.Xml.XmlNode", Justification = "XmlElement is what we want to do use here")]
        public void AddPolicyConfiguration(string session, XmlElement settings)
        {
            Log.TraceMsg("AddConfiguration: session<{0}> updating settings", session);
            // Replaces any settings already held for the session; a null session throws.
            if (m_sessionToConfiguration.ContainsKey(session))
            {
                m_sessionToConfiguration[session] = settings;
            }
            else
            {
                m_sessionToConfiguration.Add(session, settings);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate",
            Justification = "Argument")]
        public XmlElement GetPolicyConfiguration(string session)
        {
            XmlElement settings = null;
            // Returns null when the session has no settings; a null session throws.
            if (!m_sessionToConfiguration.TryGetValue(session, out settings))
            {
                Log.TraceMsg("GetPolicyConfiguration: session<{0}>, could not find settings", session);
            }
            else
            {
                Log.TraceMsg("GetPolicyConfiguration: session<{0}> success", session);
            }
            return settings;
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Finaliser - ensures that we clean up in the garbage collection process
        /// even if we forget to do so explicitly
        /// </summary>
        /// <seealso cref="Dispose()"/>
        ~WorkerStateCache()
        {
            Dispose(false);
        }

        /// <summary>
        /// Clean up operations - when we manually dispose of an instance of
        /// this class, propagate the dispose logic to this method	
        /// </summary>
        public void Dispose()
        {
            Dispose(true);

            // Remove entry from finalisation queue - the GC need not call the finaliser now
            // this instance has been disposed explicitly
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Clean up operations - can be called from both the finaliser thread and
        /// explicitly by someone who forgot to call <see cref="Dispose() "/>
        /// </summary>
        /// <param name="disposing"><see langword="true" /> if being called from someone
        /// explicitly calling <see cref="Dispose() "/>; <see langword="false" /> if
        /// being dispose has been called via the finaliser</param>
        protected virtual void Dispose(bool disposing)
        {
            // The finaliser path does nothing, so the store is cleared and disposed only by an
            // explicit Dispose call.
            if (!disposing)
                return;

            // If we're already disposed, just return easily
            if (m_disposed)
                return;

            // Set before cleanup, so a second Dispose returns early even if the cleanup below
            // throws.
            m_disposed = true;

            // dataStore is the shared DataStore.Instance, so this clears and disposes that shared
            // instance, not a private copy.
            dataStore.Clear();
            ((IDisposable)dataStore).Dispose();
            return;
        }

        #endregion

        #region IWorkerStateCache Members Implementation

        /// <summary>
        /// Get or set the Worker monitor
        /// </summary>
        public IWorkerMonitor WorkerMonitor
        {
            get
            {
                return monitor;
            }
            set
            {
                monitor = value;
            }
        }

        /// <summary>
        /// Get or set channel factory
        /// </summary>
        public IControllerConnectionFactory ControllerChannelFactory
        {
            get
            {
                return controllerChannelFactory;
            }
            set
            {
                controllerChannelFactory = value;
            }
        }
        /// <summary>
        /// Get or set Stack controller.
        /// </summary>
        public IStackController StackController
        {
            get
            {
                return stackController;
            }
            set
            {
                stackController = value;
            }
        }

        /// <summary>
        /// Get or set launcher
        /// </summary>
        public ILauncher Launcher
        {
            get
            {
                return launcher;
            }
            set
            {
                launcher = value;
            }
        }

        /// <summary>
        /// Get or set AD provider.
        /// </summary>
        public IADSupportProvider ADProvider
        {
            get
            {
                return adProvider;
            }
            set
            {
                adProvider = value;
            }
        }

        /// <summary>
        /// Get/set the session identity receiver.
        /// </summary>
        public ISessionIdentityReceiver SessionIdentityReceiver
        {
            get
            {
                return sessionIdentityReceiver;
            }
            set
            {
                sessionIdentityReceiver = value;
            }
        }

        /// <summary>
        /// Get/set the server connection manager.
        /// </summary>
        public IServerConnectionManager ServerConnectionManager
        {
            get
            {
                return serverConnectionManager;
            }
            set
            {
                serverConnectionManager = value;
            }
        }

        /// <summary>
        /// Get the name of the computer
        /// </summary>
        public string ComputerDnsName
        {
            get
            {
                string hostName = string.Empty;
                try
                {
                    // An empty host name resolves the local machine, and the result's HostName is
                    // returned, not an address. Only SocketException is caught, turning it into an
                    // empty string. The lookup runs on every get.
                    IPHostEntry iPHostEntry = Dns.GetHostEntry(String.Empty);
                    hostName = iPHostEntry.HostName;
                }
                catch (SocketException socketException)
                {
                    Log.TraceErr(
                        "Error occured while getting the ip address of the local machine. Error : {0}",
                        socketException.Message);
                }
                return hostName;
            }
        }

        /// <summary>
        /// Return  value for given key.
        /// </summary>
        /// <param name="key">string key type</param>
        /// <returns>value of specified key. It will be null if key does not exists in datastore</returns>
        public object GetData(string key)
        {
            return dataStore.GetWorkerData(THIS_WORKER, key);
        }

        /// <summary>
        /// Remove key and value from data store.
        /// </summary>
        /// <param name="key">Key to delete. Will be null if key does not exists in data store.</param>
        public void DeleteData(string key)
        {
            dataStore.DeleteWorkerData(THIS_WORKER, key);
        }

        /// <summary>
        /// Add a change notification listener.
        /// </summary>
        /// <param name="query">Key pattern to listen to.</param>
        /// <param name="handler">Handler to be called when value changes.</param>
        /// <param name="keyElementIndex">index key element of key to send in event arguments.</param>
        /// <param name="opaqueData">user data to be send in event argument, without any modification.</param>
        public void AddDataChangedListener(string query, DataStoreEventHandler handler, int keyElementIndex,
            object opaqueData)
        {
            dataStore.AddWorkerEventListener(query, handler, keyElementIndex, opaqueData);
        }

        /// <summary>
        /// Remove a change notification listener previously added with <seealso cref="AddDataChangedListener"/>.
        /// If there is no matching listener, this call is silently ignored.
        /// </summary>
        /// <param name="query">Key pattern to stop listening to.</param>
        /// <param name="handler">Handler instance to remove.</param>
        /// <param name="keyElementIndex">index key element of key to send in event arguments.</param>
        /// <param name="opaqueData">user data whith which Listener was registred using <seealso cref="AddDataChangedListener"/> .</param>
        public void RemoveDataChangedListener(string query, DataStoreEventHandler handler, int keyElementIndex,
            object opaqueData)
        {
            dataStore.RemoveWorkerEventListener(query, handler, keyElementIndex, opaqueData);
        }

        /// <summary>
        /// Return dictionary of key and value matching with Query pattern given
        /// </summary>
        /// <param name="query">Query pattern including wild card charecters.
        /// '*' - Match multiple charecter.'?' - match single charecter.</param>
        /// <returns>Dictionary split  into key part and value part. This will be empty if no matches found.</returns>
        public IDictionary<string, object> QueryData(string query)
        {
            return dataStore.Query(THIS_WORKER, query);
        }

        /// <summary>
        /// Set value and key in data store. will update value if key already exists,
        /// if not will create entry in data store.
        /// </summary>
        /// <param name="key">Key for value to be stored.</param>
        /// <param name="value">Value to be stored. this should not be null.</param>
        public void SetData(string key, object value)
        {
            dataStore.UpdateWorkerData(THIS_WORKER, key, value);
        }


        /// <summary>
        /// Inserts a list of dataentries into the data store
        /// </summary>
        /// <param name="data">List of data entries</param>
        public void SetData(IList<DataEntry> data)
        {
            dataStore.UpdateWorkerData(THIS_WORKER, data);
        }

        /// <summary>
        /// Clear the data store. Will remove all key and value from data.
        /// </summary>
        public void Clear()
        {
            // Empties the store but, unlike Dispose, does not dispose it or set m_disposed.
            dataStore.Clear();
        }

        /// <summary>
        /// Obtain the IDs of all sessions for which sesion state is available including in
        /// this Worker and in other Workers.
        /// </summary>
        public IList<string> SessionIds
        {
            get
            {
                List<string> sessionIds = new List<string>();
                // "Session.*" requires a dot after Session, so every key splits into at least two
                // tokens and tokens[1] is the session id; "Session.12.State" gives "12". The list
                // is not de-duplicated, so a session with several keys appears once per key.
                IDictionary<string, object> results = QueryData("Session.*");
                foreach(string key in results.Keys)
                {
                    string[] tokens = key.Split('.');
                    sessionIds.Add(tokens[1]);
                }

                return sessionIds;
            }
        }

        /// <summary>
        /// Add a WCF service to the Worker process
        /// </summary>
        public void AddService(ServiceDescription service)
        {
            // A start-up retry publishes the service again; the new description replaces the old.
            workerServices.RemoveAll(s => s.ServiceType == service.ServiceType);
            workerServices.Add(service);
        }

        /// <summary>
        /// Get all services running
        /// </summary>
        public IEnumerable<ServiceDescription> Services
        {
            get
            {
                // Hands out the live list rather than a copy. Services added later show up through
                // it, and adding while a caller enumerates makes that enumeration throw.
                return workerServices;
            }
        }

        /// <summary>
        /// IworEkerId of the worker that the server connection manager is running in.
        /// </summary>
        public string ServerConnectionWorkerId
        {
            get { return serverConnectionWorkerId; }
            set { serverConnectionWorkerId = value; }
        }
        #endregion IWorkerStateCache Members Implementation

        /// <summary>
        /// Gets or sets the string GUID of the base OU
        /// </summary>
        public string BaseOUGuid
        {
            get
            {
                return m_baseOUGuid;
            }
            // Only assembly-internal code sets this. It is never read from the registry, unlike
            // OrganizationalUnitGuid.
            internal set
            {
                m_baseOUGuid = value;
            }
        }

        /// <summary>
        /// Open the policy registry key if it has not been opened yet.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void CheckForPolicyRegistryKey()
        {
            // Runs on each settings read. While the key cannot be opened the attempt repeats every
            // time, but only the first failure is logged. Once opened, the key is kept.
            if (policyRegistryKey == null)
            {
                try
                {
                    policyRegistryKey = new Win32Registry().LocalMachine.OpenSubKey("Software\\Policies\\Obrotro\\VirtualDesktopAgent");
                }
                catch (Exception ex)
                {
                    if (!policyRegistryErrorLogged)
                    {
                        Log.TraceMsg("An error occurred accessing the policy registry key\n{0}", ex);
                        policyRegistryErrorLogged = true;
                    }
                }
            }
        }

        /// <summary>
        /// Open the default registry key if it has not been opened yet.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void CheckForRegistryKey()
        {
            // Same lazy open for the machine key, except that every failure is logged.
            if (registryKey == null)
            {
                try
                {
                    registryKey = new Win32Registry().LocalMachine.OpenSubKey("Software\\Obrotro\\VirtualDesktopAgent");
                }
                catch (Exception ex)
                {
                    Log.TraceMsg("An error occurred accessing the default registry key\n{0}", ex);
                }
            }
        }
    }
}
