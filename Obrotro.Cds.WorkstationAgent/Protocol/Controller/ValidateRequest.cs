using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.ServiceModel;
using Obrotro.Cds.Protocol.Worker;

namespace Obrotro.Cds.Protocol.Controller
{
    /// <summary>
    /// Request to Validate can be made by either the Worker or the Controller.
    /// When made by the Controller, it includes the target descriptor and its ticket.
    /// When made by the Worker it will (or may) include client connection information.
    /// </summary>
    [DebuggerStepThrough]
    [GeneratedCode( "System.Runtime.Serialization", "3.0.0.0" )]
    [DataContract( Name = "ValidateRequest", Namespace = "http://schemas.obrotro.com/CBP" )]
    public class ValidateRequest : IExtensibleDataObject
    {
        private ExtensionDataObject extensionDataField;
        private ClientConnectionInfo ClaimedSessionInformationField;
        private WorkerConnectionInfo DetectedSessionInformationField;
        private string LaunchReferenceField;
        private string LaunchTokenField;
        private Ticket TicketField;
        private string WorkerIdField;

        public ExtensionDataObject ExtensionData
        {
            get { return extensionDataField; }
            set { extensionDataField = value; }
        }

        /// <summary>
        /// Ticket given to the client during a Validate call.
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        public Ticket Ticket
        {
            get { return TicketField; }
            set { TicketField = value; }
        }

        /// <summary>
        /// Identifies where the broker call.
        /// </summary>
        [DataMember]
        public string WorkerId
        {
            get { return WorkerIdField; }
            set { WorkerIdField = value; }
        }

        /// <summary>
        /// Optional launch reference.
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        public string LaunchReference
        {
            get { return LaunchReferenceField; }
            set { LaunchReferenceField = value; }
        }

        /// <summary>
        /// Client connection information as reported by the Worker if the broker is executed by the worker.
        /// </summary>
        [DataMember]
        public ClientConnectionInfo ClaimedSessionInformation
        {
            get { return ClaimedSessionInformationField; }
            set { ClaimedSessionInformationField = value; }
        }

        /// <summary>
        /// Client and worker connection information as captured by the Broking Service if 
        /// executed by a core component.
        /// </summary>
        [DataMember]
        public WorkerConnectionInfo DetectedSessionInformation
        {
            get { return DetectedSessionInformationField; }
            set { DetectedSessionInformationField = value; }
        }

        /// <summary>
        /// Opaque Launch Token supplied by the client, if any else null.
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        public string LaunchToken
        {
            get { return LaunchTokenField; }
            set { LaunchTokenField = value; }
        }

    }

    /// <summary>
    /// Describe an HDX Client Connection
    /// </summary>
    [GeneratedCode( "System.Runtime.Serialization", "3.0.0.0" )]
    [DataContract( Name = "ClientConnectionInfo", Namespace = "http://schemas.obrotro.com/CBP" )]
    [DebuggerStepThrough]
    public class ClientConnectionInfo : IExtensibleDataObject
    {
        private ExtensionDataObject extensionDataField;
        private string ClientAddressField;
        private string ClientHardwareIDField;
        private string ClientNameField;

        public ExtensionDataObject ExtensionData
        {
            get { return extensionDataField; }
            set { extensionDataField = value; }
        }

        [DataMember]
        public string ClientHardwareID
        {
            get { return ClientHardwareIDField; }
            set { ClientHardwareIDField = value; }
        }

        [DataMember]
        public string ClientAddress
        {
            get { return ClientAddressField; }
            set { ClientAddressField = value; }
        }

        [DataMember]
        public string ClientName
        {
            get { return ClientNameField; }
            set { ClientNameField = value; }
        }

    }

    /// <summary>
    /// Describe a logical desktop
    /// </summary>
    [DebuggerStepThrough]
    [DataContract( Name = "WorkerConnectionInfo", Namespace = "http://schemas.obrotro.com/CBP" )]
    [GeneratedCode( "System.Runtime.Serialization", "3.0.0.0" )]
    public class WorkerConnectionInfo : IExtensibleDataObject
    {
        private ExtensionDataObject extensionDataField;
        private string DesktopIdField;
        private string[] GroupsField;
        private ConnectionProtocol ProtocolField;
        private string UserField;

        public ExtensionDataObject ExtensionData
        {
            get { return extensionDataField; }
            set { extensionDataField = value; }
        }

        /// <summary>
        /// Identify the desktop targeted by the user.
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        public string DesktopId
        {
            get { return DesktopIdField; }
            set { DesktopIdField = value; }
        }

        /// <summary>
        /// Identity of authenticated user.
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        public string User
        {
            get { return UserField; }
            set { UserField = value; }
        }

        [DataMember( EmitDefaultValue = false )]
        public string[] Groups
        {
            get { return GroupsField; }
            set { GroupsField = value; }
        }

        [DataMember]
        public ConnectionProtocol Protocol
        {
            get { return ProtocolField; }
            set { ProtocolField = value; }
        }
    }
}
