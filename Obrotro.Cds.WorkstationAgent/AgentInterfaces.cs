using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Obrotro.Cds.Protocol.Controller;
using Obrotro.Cds.Protocol.Worker;
using EndpointReference = Obrotro.Cds.Protocol.Worker.EndpointReference;

namespace Obrotro.Cds.WorkstationAgent
{
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Interface used to create controller channels from a CBP connection ID.
    /// </summary>
    public interface IControllerConnectionFactory
    {
        /// <summary>
        /// Creates a client channel of the specified type to the specified target controller
        /// </summary>
        /// <typeparam name="T">The type of client channel to create</typeparam>
        /// <param name="endpointReference">The controller to connect to</param>
        /// <param name="throwOnError">If true, then if there is an error creating the proxy, then exceptions will by thrown.  If false, no exceptions are raised for failed proxy creation</param>
        /// <returns>The proxy object to be used to communicate with the specified controller</returns>
        [SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter", Justification = "Caller does not have an instance of the requested type")]
        T CreateControllerChannel<T>(EndpointReference endpointReference, bool throwOnError) where T : class;

        /// <summary>
        /// Creates a client channel of the specified type to any controller
        /// </summary>
        /// <typeparam name="T">The type of client channel to create</typeparam>
        /// <param name="servicesReferences">The controllers that can be used in the proxy creation, If controllers name are already cached, they are used to create the proxy. It is highly recommended to call the Register with verificationStage = directConnection first</param>
        /// <param name="allowNtlmAuthentication">If true then machine credentials are allowed to be passed outbound to a controller</param>
        /// <returns>The proxy object to be used to communicate with the specified controller</returns>
        [SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter", Justification = "Caller does not have an instance of the requested type")]
        T CreateControllerChannel<T>(IList<ServiceReference> servicesReferences, bool allowNtlmAuthentication) where T : class;
    }

    /// <summary>
    /// Interface that exposes the launch timeouts for StartListening and PrepareForConnection
    /// </summary>
    public interface ILauncher : ILaunch, IDisposable
    {
        /// <summary>
        /// Validates a ticket against the Cds controller using the specified connection identifier
        /// </summary>
        /// <param name="ticket">The ticket to validate</param>
        /// <param name="ticketType">The ticket type</param>
        /// <param name="launchRef">Reference associated with the ticket being validated</param>
        /// <param name="clientInfo">The endpoint identity of the ICA client related to the launch</param>
        /// <param name="session">The session related to the ticket validation request</param>
        /// <returns>The ticket validation response</returns>
        ValidateReply Validate(string ticket, string ticketType, string launchRef, ClientConnectionInfo clientInfo, string session);
    }

    /// <summary>
    /// Interface used by Server Connection to communicate with CBP Controller over Server Protocol
    /// </summary>
    public interface IServerConnection : IDisposable
    {
        /// <summary>
        /// Returns the Registrar connection identifier
        /// </summary>
        string ConnectionId { get; }

        /// <summary>
        /// Gets the ip address of the registrar
        /// </summary>
        string RegistrarLocation { get; }

        /// <summary>
        /// Returns an initialized channel to the controller's registrar endpoint
        /// </summary>
        IRegistrar Channel { get; }

        /// <summary>
        /// Starts the heartbeat
        /// </summary>
        void StartHeartbeat(int intervalMillis, string id);

        /// <summary>
        /// Stops the heartbeat
        /// </summary>
        void StopHeartbeat();

        /// <summary>
        /// Event raised when a Server heartbeat call to the controller fails
        /// </summary>
        event EventHandler HeartbeatFailure;
    }

    /// <summary>
    /// Creacted interface has the responsibility to manage all ServerConnections to all Controllers
    /// </summary>
    public interface IServerConnectionManager : IDisposable
    {
        /// <summary>
        /// Returns whether there is at least one connection to a controller.
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// Open will create available ServerConnections for all the known controllers and will open a connection with them.
        /// </summary>
        void Open();

        /// <summary>
        /// Close will close all ServerConnections.
        /// </summary>
        void Close();

        /// <summary>
        /// At Suspend time, all channels will be closed.
        /// </summary>
        void Suspend();

        /// <summary>
        /// When the computer will wake up, we have to open again all channels
        /// </summary>
        void Restore();

        /// <summary>
        /// A contact from a controller arrived
        /// </summary>
        void NotifyContactedByController();
    }

    /// <summary>
    /// Interface to be implemented by any type which manages the all protocol stacks on this machine
    /// </summary>
    public interface IStackController : IDisposable 
    {
        /// <summary>
        /// Initializes all the protocol stacks for this device
        /// </summary>
        void Initialize();

        /// <summary>
        /// Uninitializes all the protocol stacks for this device
        /// </summary>
        void Uninitialize();

        /// <summary>
        /// Activates the given protocol on all the protocol stacks.
        /// </summary>
        /// <param name="activateThisProtocol">The protocol to activate.</param>
        /// <param name="sessionId">Session id of the launch</param>
        void ActivateProtocol(string activateThisProtocol, string sessionId);

        /// <summary>
        /// Starts listening on the given protocol stack, blocks as needed until the stack begins listening.
        /// If launchToken is null, then stack will stop listening and will not wait for a launch.
        /// </summary>
        /// <param name="launchToken">Token identifying this launch.</param>
        /// <param name="timeout">How long to wait before giving up.</param>
        /// <param name="sessionProperties">Session properties sent from the controller</param>
        /// <returns>ProtocolConnectionDetails containg the port for mapping.</returns>
        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
        Obrotro.Cds.ProtocolStack.ProtocolConnectionDetails StartListening(
            string launchToken, TimeSpan timeout, IList<KeyValuePair<string, string>> sessionProperties);

        /// <summary>
        /// Stops listening on the given protocol stack.
        /// </summary>
        /// <param name="launchToken">The launch token for stll getting a plugin monitoring event.</param>
        void StopListening(string launchToken);

        /// <summary>
        /// Disconnects the current session.
        /// </summary>
        /// <param name="session">The session to disconnect. If it is null, then current session is disconnected.</param>
        /// <param name="timeout">How long to wait before giving up.</param>
        void Disconnect(string session, TimeSpan timeout);

        /// <summary>
        /// Disconnect all the sessions
        /// </summary>
        /// <param name="timeout">How long to wait before giving up.</param>
        void DisconnectAll(TimeSpan timeout);

        /// <summary>
        /// Logs off the current session.
        /// </summary>
        /// <param name="session">The session to log off. If it is null, then current session is logged off.</param>
        /// <param name="timeout">How long to wait before giving up.</param>
        void LogOff(string session, TimeSpan timeout);

        /// <summary>
        /// Sends a generic message
        /// </summary>
        /// <param name="session">Session ID</param>
        /// <param name="title">Message title</param>
        /// <param name="text">Message text</param>
        /// <param name="style">Message style</param>
        /// <param name="timeout">Message display timeout</param>
        void SendMessage(string session, string title, string text, MessageStyle style, TimeSpan timeout);

        /// <summary>
        /// Stores the User Identity associated to the specified system session
        /// </summary>
        /// <param name="systemSessionId">The id of the system session</param>
        /// <param name="userIdentity">The user identity to be associated to the system session</param>
        /// <returns>true, if the user identity was stored with success; otherwhise false</returns>
        bool StoreSessionUserIdentity(uint systemSessionId, System.Security.Principal.IIdentity userIdentity);

        /// <summary>
        /// Sets the configuration for all protocol stacks.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        void SetConfiguration(string configuration);

        /// <summary>
        /// Gets a set of Credentials for the specified session
        /// </summary>
        /// <param name="session">The session for which to get the credentials</param>
        /// <returns>A set of Credentials to be used for authentication</returns>
        Credentials GetTicketCredentials(string session);

        /// <summary>
        /// Method to pass the worker state cache to the controller
        /// </summary>
        IWorkerStateCache WorkerStateCache { get; }

        /// <summary>
        /// MS Operating System specific event to trigger StackController session change notification.
        /// </summary>
        /// <param name="change">Description of the OS session change</param>
        void NotifyTerminalServiceSessionChange(System.ServiceProcess.SessionChangeDescription change);
    }

    /// <summary>
    /// Common interface for the Worker Monitor component
    /// </summary>
    public interface IWorkerMonitor : IDisposable
    {
        /// <summary>
        /// Adds a GetRequest to the set of persistent requests to be serviced by the WorkerMonitor
        /// </summary>
        /// <param name="request">The GetRequest to add to the WorkerMonitors set of persistent requests</param>
        void AddDataToBeMonitored(GetRequest request);
        
        /// <summary>
        /// Remove a GetRequest from the WorkerMonitors set of poersistent requests
        /// </summary>
        /// <param name="queryId">Cds QueryID for the GetRequest to remove</param>
        void RemoveDataToBeMonitored(string queryId);

        /// <summary>
        /// Requests the WorkerMonitor to start servicing data query requests
        /// </summary>
        void StartMonitoring();

        /// <summary>
        /// Returns the persistent request with the matching ID.
        /// </summary>
        /// <param name="queryId">Query ID of GetRequest to retrieve</param>  
        /// <returns>The persistent request with matching queryId</returns>
        PersistentRequest GetPersistentRequest(string queryId);
    }

    /// <summary>
    /// Interface to be implemented by the component responsible with the session identity 
    /// caching for further use in protocol stack (e.g. portica)
    /// </summary>
    public interface ISessionIdentityReceiver : IDisposable
    {
        /// <summary>
        /// Starts listening for session identities (e.g. will start a pipe listener which will wait 
        /// for identity requests from other processes).
        /// </summary>
        void StartPipeListening();

        /// <summary>
        /// Stops listening for session identities (e.g. for the pipe listener will close all opened 
        /// pipes and ask the listener to stop listening)
        /// </summary>
        void StopPipeListening();
    }

    /// <summary>
    /// Interface to be implemented by the component resposible with the cache for CDS data
    /// </summary>
    public interface IWorkerStateCache : IDisposable
    {
        /// <summary>
        /// Organizational unit
        /// </summary>
        string OrganizationalUnitGuid { get; }

        /// <summary>
        /// Start-up retry delay
        /// </summary>
        int StartupRetryDelayInSeconds { get; }

        /// <summary>
        /// Start-up retry delay delta, maximum random value
        /// </summary>
        int MaxStartupRetryDelayDeltaInSeconds { get; }

        /// <summary>
        /// The maximum period while to retry the registration in case of network errors, etc.
        /// </summary>
        int MaxRegistrationRetryPeriodInSeconds { get; }

        /// <summary>
        /// The get installed protocols.
        /// </summary>
        System.Collections.ObjectModel.ReadOnlyCollection<string> GetInstalledProtocols { get; }

        /// <summary>
        /// The get protocol assembly file.
        /// </summary>
        /// <param name="protocolName">The protocol name.</param>
        /// <returns>The protocol assembly file.</returns>
        string GetProtocolAssemblyFile(string protocolName);

        /// <summary>
        /// Gets session IDs which have a CDS cache
        /// </summary>
        IList<string> SessionIds { get; }

        /// <summary>
        /// Gets the WorkerMonitor
        /// </summary>
        IWorkerMonitor WorkerMonitor { get; }

        /// <summary>
        /// Gets the StackController
        /// </summary>
        IStackController StackController { get; }

        /// <summary>
        /// Gets the Launcher
        /// </summary>
        ILauncher Launcher { get; }

        /// <summary>
        /// Gets the ControllerChannelFactory
        /// </summary>
        IControllerConnectionFactory ControllerChannelFactory { get; }

        /// <summary>
        /// Gets the ActiveDirectoryProvider 
        /// </summary>
        ADSupport.IADSupportProvider ADProvider { get; }

        /// <summary>
        /// Gets the session identity receiver
        /// </summary>
        ISessionIdentityReceiver SessionIdentityReceiver { get; }

        /// <summary>
        /// Gets the server connection manager
        /// </summary>
        IServerConnectionManager ServerConnectionManager { get; }

        /// <summary>
        /// Gets the DNS name of this computer
        /// </summary>
        string ComputerDnsName { get; }

        /// <summary>
        /// Gets the EventLogManager.
        /// 
        /// The property may return null.  This is the case when the Agent is hosted by Isolated Host (when Agent SDK2
        /// customer applications are hosted) and PorticaService.UsingOutprocessPortica is set to true in the Isolated Host Configuration 
        /// file.  The controller would control the event log settings and they should not be controlled by the Agent 
        /// in such a host environment.  So Agent would not create an IEventLogManager instance.  
        /// </summary>
        Obrotro.Cds.CdsUtilities.EventLogManagement.IEventLogManager EventLogManager { get; }
        
        /// <summary>
        /// Flag which specifies if multiple forest related support if enabled 
        /// </summary>
        bool SupportMultipleForestEnvironment { get; }

        /// <summary>
        /// Flag which says whether the resynchronization on failed registration is enabled or not.
        /// </summary>
        bool ResynchroniseTimeOnFailedRegister { get; }
        
        /// <summary>
        /// Gets BaseOUGuid
        /// </summary>
        string BaseOUGuid { get; }
        
        /// <summary>
        /// Flag which says whether Agent startup messages should be suppressed
        /// </summary>
        bool SuppressServiceStartupMessages { get; }

        /// <summary>
        /// Flag which says whether the controller list obtained messages should be suppressed
        /// </summary>
        bool SuppressObtainedControllerListMessages { get; }

        /// <summary>
        /// Flag which says whether the failed to register with any controller messages should be suppressed
        /// </summary>
        bool SuppressFailedToRegisterWithAnyControllerMessages { get; }

        /// <summary>
        /// Flag which says whether the per-controller registration/ping messages should be suppressed
        /// </summary>
        bool SuppressPerControllerRegistrationMessages { get; }

        /// <summary>
        /// Per-controller registration/ping message suppress timespan
        /// </summary>
        Obrotro.Cds.CdsUtilities.EventLogManagement.TimeBasedSuppressConfig PerControllerRegistrationTimeBasedSuppressConfig { get; }

        /// <summary>
        /// Flag which says whether the per-controller name resolution messages should be suppressed
        /// </summary>
        bool SuppressPerControllerNameResolutionMessages { get; }

        /// <summary>
        /// Flag which says whether the per-controller authorization messages should be suppressed
        /// </summary>
        bool SuppressPerControllerAuthorizationMessages { get; }

        /// <summary>
        /// Per-controller authentication suppress timespan
        /// </summary>
        Obrotro.Cds.CdsUtilities.EventLogManagement.TimeBasedSuppressConfig ControllerAuthorizationTimeBasedSuppressConfig { get; }

        /// <summary>
        /// Flag which says whether the per-session brokered session messages should be suppressed
        /// </summary>
        bool SuppressBrokeredSessionMessages { get; }

        /// <summary>
        /// Flag which says whether the per-session Portica connection status messages should be suppressed
        /// </summary>
        bool SuppressPorticaConnectionStatusMessages { get; }

        /// <summary>
        /// Requests that are data from the cache
        /// </summary>
        Object GetData(string key);

        /// <summary>
        /// Requests all data matching given query from the cache
        /// </summary>
        IDictionary<string, Object> QueryData(string query);

        /// <summary>
        /// Add/set a value at the specified key in the cache
        /// </summary>
        void SetData(string key, Object value);

        /// <summary>
        /// Add/set a value at the specified key in the cache
        /// </summary>
        void SetData(IList<Obrotro.Cds.CdsController.DynamicDataStore.DataEntry> data);

        /// <summary>
        /// Removes the specified key and value from the cache
        /// </summary>
        void DeleteData(string key);

        /// <summary>
        /// Request to be notified of any changes to the cache that match the specified query
        /// </summary>
        void AddDataChangedListener(string query, Obrotro.Cds.CdsController.DynamicDataStore.DataStoreEventHandler handler,
            int keyElementIndex, object opaqueData);

        /// <summary>
        /// Request to no longer be notified of changes.
        /// </summary>
        void RemoveDataChangedListener(string query, Obrotro.Cds.CdsController.DynamicDataStore.DataStoreEventHandler handler,
            int keyElementIndex, object opaqueData);

        /// <summary>
        /// Clears out all cached data
        /// </summary>
        void Clear();

        /// <summary>
        /// Adds a service to be made available
        /// </summary>
        /// <param name="service">A service to be serviced</param>
        void AddService(System.ServiceModel.Description.ServiceDescription service);

        /// <summary>
        /// The services to be availabled
        /// </summary>
        IEnumerable<System.ServiceModel.Description.ServiceDescription> Services { get; }

        /// <summary>
        /// Server Connection Worker ID
        /// </summary>
        string ServerConnectionWorkerId { get; set; }

        /// <summary>
        /// Store the specified policy configuration for the session
        /// </summary>
        /// <param name="session">The session identifier</param>
        /// <param name="settings">The settings</param>
        [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes", MessageId = "System.Xml.XmlNode", Justification = "XmlElement is what we want to do use here")]
        void AddPolicyConfiguration(string session, System.Xml.XmlElement settings);

        /// <summary>
        ///  Obtains the policy configuration for the session
        /// </summary>
        /// <param name="session">The session identifier</param>
        /// <returns>The policy configuration for the session</returns>
        [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes", MessageId = "System.Xml.XmlNode", Justification = "XmlElement is what we want to do use here")]
        System.Xml.XmlElement GetPolicyConfiguration(string session);

        /// <summary>
        /// Removes the policy configuration for the session
        /// </summary>
        /// <param name="session">The session identifier</param>
        void ClearPolicyConfiguration(string session);
    }

    /// <summary>
    /// StackController needs to use this interface
    /// </summary>
    internal interface IPorticaStackOnly
    {
        /// <summary>
        /// Sets the configuration for all protocol stacks.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        void SetConfiguration(string configuration);
    }
    
    /// <summary>
    /// Represents the state of a given protocol stack.
    /// </summary>
    /// <remarks>Sequence for loaded protocol stacks is: Listening --> NotListening --> Listening, etc... or Unavailable --> NotListening --> Listening, etc...</remarks>
    public enum ProtocolStackState
    {
        /// <summary>
        /// State of the stack is unknown as of this moment
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// Stack is not available due to loading errors
        /// </summary>
        Unavailable = 1,
        /// <summary>
        /// Stack that successfully connected to the plugin
        /// </summary>
        Listening = 2,
        /// <summary>
        /// Stack failed to connect to the plugin, making its readiness state change to not listening
        /// </summary>
        NotListening = 3
    }

    /// <summary>
    /// Represents the state of the protocol sessions (e.g. while they are managed by protocol stacks).
    /// </summary>
    public enum ProtocolSessionState
    {
        /// <summary>
        /// when state of the connection is preparing
        /// </summary>
        PreparingNewSession = 0,

        /// <summary>
        /// The Connected state, the session is being setup
        /// </summary>
        Connected,

        /// <summary>
        /// The Session state is Active
        /// </summary>
        Active,

        /// <summary>
        /// The Disconnected state
        /// </summary>
        Disconnected,

        /// <summary>
        /// The Reconnecting state
        /// </summary>
        Reconnecting,

        /// <summary>
        /// The ConsoleLoggedIn state
        /// </summary>
        ConsoleLoggedIn,

        /// <summary>
        /// Unknown state
        /// </summary>
        Unknown,

        /// <summary>
        /// Available state
        /// </summary>
        Available
    };
}
