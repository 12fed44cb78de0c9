namespace Obrotro.Cds.StackManager
{
    using System.Runtime.Serialization;
    using System.ServiceModel;
    using System.Xml;

    /// <summary>
    /// The agent's service that protocol stacks call back into: their state, their sessions and
    /// users, and the validation and licensing of connecting clients. Hosted at
    /// net.pipe://localhost/ObrotroIStackManagerEndPoint.
    /// </summary>
    [ServiceContract(Namespace = "http://Obrotro.Cds.StackManager")]
    public interface IStackManager
    {
        [OperationContract]
        ValidationResult ValidateConnection(string protocolStack, ProtocolSession protocolSession, string token, ClientDetails callersClientDetails);

        [OperationContract]
        bool AllowUser(string protocolStack, ProtocolSession session, string token, ClientDetails callersClientDetails);

        [OperationContract]
        string GetPolicyConfiguration(string protocolStack, string session);

        [OperationContract]
        bool LicenseRequest(string protocolStack, string session);

        [OperationContract]
        void StackErrorOccurred(string protocolStack, string sessionId, string errorReason, string errorMessage);

        /// <summary>Returns the session's id as the agent tracks it.</summary>
        [OperationContract]
        string UserChanged(string protocolStack, string sessionId, string userDomain, string userName);

        [OperationContract]
        void StackStateChanged(string protocolStack, string sessionId, string newStackState);

        /// <summary>Returns the session's id as the agent tracks it.</summary>
        [OperationContract]
        string SessionStateChanged(string protocolStack, string sessionId, string newSessionState);
    }

    [DataContract(Namespace = "http://Obrotro.Cds.StackManager")]
    public class ProtocolSession
    {
        [DataMember]
        public string Id { get; set; }
    }

    [DataContract(Namespace = "http://Obrotro.Cds.StackManager")]
    public class ClientDetails
    {
        [DataMember]
        public string ClientAddress { get; set; }

        [DataMember]
        public string ClientHardwareID { get; set; }

        [DataMember]
        public string ClientName { get; set; }

        [DataMember]
        public string LaunchRef { get; set; }

        [DataMember]
        public string Ticket { get; set; }

        [DataMember]
        public string TicketType { get; set; }
    }

    [DataContract(Namespace = "http://Obrotro.Cds.StackManager")]
    public class ProtocolCredentials
    {
        [DataMember]
        public string Domain { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Password { get; set; }
    }

    /// <summary>
    /// The controller's answer to a client's ticket: ValidateResult is the name of the
    /// ValidateResult value (Allow, Deny, Unlicensed).
    /// </summary>
    [DataContract(Namespace = "http://Obrotro.Cds.StackManager")]
    public class ValidationResult : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public ProtocolCredentials Credentials { get; set; }

        [DataMember]
        public XmlElement Settings { get; set; }

        [DataMember]
        public string ValidateResult { get; set; }
    }
}
