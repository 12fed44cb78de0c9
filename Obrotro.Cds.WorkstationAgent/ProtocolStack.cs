namespace Obrotro.Cds.WorkstationAgent
{
    using System.Diagnostics.CodeAnalysis;
    using System.ServiceModel;

    using Obrotro.Cds.CdsUtilities;
    using Obrotro.Cds.StackManager;

    /// <summary>
    /// Class to define the internal only protocols 
    /// </summary>
    public class InternalProtocols
    {
        /// <summary>
        /// ICA protocol
        /// </summary>
        public const string IcaProtocol = "ICA";

        /// <summary>
        /// RDP protocol
        /// </summary>
        public const string RdpProtocol = "RDP";

        /// <summary>
        /// RDP protocol module
        /// </summary>
        public const string RdpPlugIn = "RdpPlugIn.dll";

        /// <summary>
        /// Named pipe end point for stack manager interface contract
        /// </summary>
        public const string StackManagerEndpointAddress = "net.pipe://localhost/ObrotroIStackManagerEndPoint";

        /// <summary>
        /// Named pipe end point prefix for protocol  interface contracts
        /// </summary>
        public const string ProtocolStackEndpointPrefix = "net.pipe://localhost/ObrotroProtocolEndPoint";

        /// <summary>
        /// Protocol's starting method name
        /// </summary>
        public const string ProtocolStartMethodName = "ProtocolStart";
    }

    /// <summary>
    /// This class holds a protocol stack member and its properties
    /// </summary>
    public class ProtocolStackMember
    {
        /// <summary>
        /// Token representing a specific protocol stack
        /// </summary>
        private string m_protocolStackToken;

        /// <summary>
        /// The protocol stack assembly module file
        /// </summary>
        private string m_protocolAssemblyFileSpec;

        /// <summary>
        /// The protocol stack name
        /// </summary>
        private string m_stackName;

        /// <summary>
        /// The protocol stack version
        /// </summary>
        private string m_stackVersion;

        /// <summary>
        /// The session ID provided in the notification that started the assembly
        /// </summary>
        private int m_actualSessionId;

        /// <summary>
        /// Indicates if the protocol stack is in an active connect state
        /// </summary>
        private bool m_protocolActive;

        /// <summary>
        /// Indicates if a plugin attempted to load 
        /// </summary>
        private bool m_pluginHasFaulted;

        /// <summary>
        /// The interface contract to the protocol stack assembly
        /// </summary>
        private Obrotro.Cds.ProtocolStack.IProtocolStack m_protocolStack;

        /// <summary>
        /// The session protocol status
        /// </summary>
        private ProtocolSession m_stackProtocolSession;

        /// <summary>
        /// The client machine and user details 
        /// </summary>
        private ClientDetails m_stackClientDetails;

        /// <summary>
        /// The session state
        /// </summary>
        private ProtocolSessionState? m_protocolSessionState;

        /// <summary>
        /// The connection details
        /// </summary>
        private Obrotro.Cds.ProtocolStack.ProtocolConnectionDetails m_stackConnectionDetails;

        /// <summary>
        /// The protocol stack's state
        /// </summary>
        private ProtocolStackState m_protocolStackState;

        /// <summary>
        /// gets or sets a protocol's stack token
        /// </summary>
        public string ProtocolStackToken
        {
            // All members here are plain fields with no checks; any value, including null, is
            // accepted.
            get { return this.m_protocolStackToken; }
            set { this.m_protocolStackToken = value; }
        }

        /// <summary>
        /// Gets or sets a protocol's stack module file 
        /// </summary>
        public string ProtocolAssemblyFileSpec
        {
            get { return this.m_protocolAssemblyFileSpec; }
            set { this.m_protocolAssemblyFileSpec = value; }
        }

        /// <summary>
        /// Gets or sets a protocol's stack name 
        /// </summary>
        public string ProtocolStackName
        {
            get { return this.m_stackName; }
            set { this.m_stackName = value; }
        }

        /// <summary>
        /// Gets or sets a protocol stack version 
        /// </summary>
        public string ProtocolStackVersion
        {
            get { return this.m_stackVersion; }
            set { this.m_stackVersion = value; }
        }

        /// <summary>
        /// Gets or sets the an actual session ID provided in the startup notification message 
        /// </summary>
        public int ActualSessionId
        {
            // Holds the session id exactly as given in the start notification.
            get { return this.m_actualSessionId; }
            set { this.m_actualSessionId = value; }
        }

        /// <summary>
        /// Gets or sets the interface instance to the protocol stack assembly
        /// </summary>
        public Obrotro.Cds.ProtocolStack.IProtocolStack ProtocolStack
        {
            get { return this.m_protocolStack; }
            set { this.m_protocolStack = value; }
        }

        /// <summary>
        /// Gets or sets the connection details related to the protocol stack
        /// </summary>
        public Obrotro.Cds.ProtocolStack.ProtocolConnectionDetails StackConnectionDetails
        {
            get { return this.m_stackConnectionDetails; }
            set { this.m_stackConnectionDetails = value; }
        }

        /// <summary>
        /// Gets or sets the session protocol status
        /// </summary>
        public ProtocolSession StackProtocolSession
        {
            get { return this.m_stackProtocolSession; }
            set { this.m_stackProtocolSession = value; }
        }

        /// <summary>
        /// Gets or sets the client machine and user details information
        /// </summary>
        public ClientDetails StackClientDetails
        {
            get { return this.m_stackClientDetails; }
            set { this.m_stackClientDetails = value; }
        }

        /// <summary>
        /// Gets or sets the session's state
        /// </summary>
        public ProtocolSessionState? ProtocolsSessionState
        {
            // Nullable, so null can mean no session state has been reported yet, separate from any
            // enum value.
            get { return this.m_protocolSessionState; }
            set { this.m_protocolSessionState = value; }
        }

        /// <summary>
        /// Gets or sets the protocol stack's state
        /// </summary>
        public ProtocolStackState ProtocolsStackState
        {
            // Not nullable; until set it holds the enum's default value.
            get { return this.m_protocolStackState; }
            set { this.m_protocolStackState = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the protocol connection is active or finished
        /// </summary>
        public bool ProtocolActive
        {
            get { return this.m_protocolActive; }
            set { this.m_protocolActive = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the plugin attempted to load 
        /// </summary>
        public bool PluginHasFaulted
        {
            // The flag only records what callers set; nothing in this class sets or reads it.
            get { return this.m_pluginHasFaulted; }
            set { this.m_pluginHasFaulted = value; }
        }
    }
}
