/*
 * Defines WCF data and service contracts for a worker's protocol: four service interfaces
 * (configuration push, dynamic property query, session launch preparation, and session management)
 * plus the enums and DataContract classes they exchange. Every type shares one XML namespace taken
 * from Constants, so changing that value or any member name changes the wire format that peers
 * must match. Each data class implements IExtensibleDataObject, so members the receiver does not
 * know are held in ExtensionData and written back out when the object is re-serialized. The file
 * holds only shapes and metadata and no behaviour. Callers decide which optional members to fill.
 */
#define CODE_ANALYSIS
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Runtime.Serialization;
using System.Xml;
using System.Diagnostics.CodeAnalysis;
using System.Net.Security;
#pragma warning disable 1591

namespace Obrotro.Cds.Protocol.Worker
{
    /// <summary>
    /// Enum values travel as their EnumMember names, not numbers. A name the peer does not know
    /// fails deserialization there. Because Success is the zero value, an unset SetResult reads as
    /// Success.
    /// </summary>
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public enum SetResult
    {
        [EnumMember]
        Success,
        [EnumMember]
        InvalidFormat,
        [EnumMember]
        DeniedByLocalPolicy,
        [EnumMember]
        Rejected
    }

    /// <summary>
    /// Carried in Fault.Reason. InvalidArgument is the zero value, so a Fault whose Reason was
    /// never assigned reports InvalidArgument rather than Unknown.
    /// </summary>
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public enum ErrorType
    {
        [EnumMember]
        InvalidArgument,
        [EnumMember]
        Unknown
    }

    /// <summary>
    /// Returned in PrepareReply.Result. Success is the zero value, so a PrepareReply built without
    /// setting Result tells the caller the preparation succeeded.
    /// </summary>
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public enum PrepareResult
    {
        [EnumMember]
        Success,
        [EnumMember]
        Failed,
        [EnumMember]
        Overloaded,
        [EnumMember]
        ReservationMismatch,
    }

    /// <summary>
    /// Used both to ask for address kinds (PrepareRequest.AddressTypesRequested) and to label each
    /// returned Address. DottedQuad is the default value.
    /// </summary>
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public enum AddressType
    {
        [EnumMember]
        DottedQuad,
        [EnumMember]
        FullyQualifiedDomainName
    }

    /// <summary>
    /// There is no member with value zero, so default(MessageStyle) is not a listed EnumMember.
    /// DataContractSerializer rejects such a value, so Message.Style must be assigned before a
    /// message is sent.
    /// </summary>
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    [SuppressMessage("Microsoft.Design", "CA1008:EnumsShouldHaveZeroValue",
        Justification = "Must agree with System.Windows.Forms.MessageBoxIcon")]
    [SuppressMessage("Microsoft.Design", "CA1027:MarkEnumsWithFlags",
        Justification = "Meaningful values are pre-combined")]
    public enum MessageStyle
    {
        [EnumMember]
        Critical = 16,
        [EnumMember]
        Question = 32,
        /// <summary>
        /// 48 equals Critical (16) combined bitwise with Question (32), which is why the values
        /// cannot be read as independent flags.
        /// </summary>
        [EnumMember]
        Exclamation = 48,
        [EnumMember]
        Information = 64
    }

    /// <summary>
    /// Detail type for every FaultContract in this file. Services raise it as
    /// FaultException&lt;Fault&gt;, and clients catch that same generic type.
    /// </summary>
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class Fault : IExtensibleDataObject
    {
        /// <summary>
        /// Not a DataMember. It only holds unknown elements from a newer peer so they survive a
        /// round trip.
        /// </summary>
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public ErrorType Reason { get; set; }

        [DataMember]
        public string Message { get; set; }
    }

    /// <summary>
    /// Payload of IConfiguration.Set. Both members are optional and left out of the XML when null,
    /// so a request may carry protocol settings, worker settings, both, or neither.
    /// </summary>
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class SetRequest : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember(EmitDefaultValue = false, IsRequired = false)]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly",
            Justification="This is part of the protocol, cannot be changed")]
        public IList<ProtocolSettings> ProtocolSettings { get; set; }
        [DataMember(EmitDefaultValue = false, IsRequired = false)]
        public WorkerSettings WorkerSettings { get; set; }
    }

    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class ProtocolSettings : IExtensibleDataObject
    {
        /// <summary>
        /// Plain DataMember without IsRequired, so a missing element deserializes as null instead
        /// of failing.
        /// </summary>
        [DataMember]
        public string ProtocolName { get; set; }

        /// <summary>
        /// Serialized as the raw XML element itself, so each protocol can carry its own schema
        /// inside the shared contract.
        /// </summary>
        [DataMember]
        [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes", MessageId = "System.Xml.XmlNode",
            Justification = "WCF does not support IXPathNavigable properly")]
        public XmlElement Settings { get; set; }

        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// Opening the service fails unless the binding can sign and encrypt messages.
    /// SessionMode.Allowed lets the contract run on both sessionful and sessionless bindings.
    /// </summary>
    [ServiceContract(Namespace = Constants.TRINITY_NAMESPACE, SessionMode = SessionMode.Allowed, ProtectionLevel = ProtectionLevel.EncryptAndSign)]
    public interface IConfiguration
    {
        [OperationContract]
        [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "Set", 
            Justification="This is part of the protocol, shouldn't be changed")]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        SetResult Set(SetRequest request);
    }

    /// <summary>
    /// Members without Order are written first, then the Order = 2 members alphabetically. On the
    /// wire that gives ProductEdition first, then DesktopGroupId, DesktopGroupName, FarmId,
    /// FarmName, HasValidLicense, LicenseBurnInDate, and so on. Moving a member in the source does
    /// not change this order.
    /// </summary>
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class WorkerSettings : IExtensibleDataObject
    {
        [DataMember(EmitDefaultValue = false, IsRequired = false)]
        public string ProductEdition { get; set; }
        [DataMember(EmitDefaultValue = false, IsRequired = false, Order = 2)]
        public string LicensingModel { get; set; }
        [DataMember(EmitDefaultValue = false, IsRequired = false, Order = 2)]
        public string ProductLicenseName { get; set; }
        [DataMember(EmitDefaultValue = false, IsRequired = false, Order = 2)]
        public string LicenseBurnInDate { get; set; }
        /// <summary>
        /// With EmitDefaultValue = false, a false value is left out of the XML, and the receiver
        /// sees false again only because bool defaults to false.
        /// </summary>
        [DataMember(EmitDefaultValue = false, IsRequired = false, Order = 2)]
        public bool HasValidLicense { get; set; }
        [DataMember(EmitDefaultValue = false, IsRequired = false, Order = 2)]
        public string LicenseServerName { get; set; }
        /// <summary>
        /// A port of 0 is left out of the XML and arrives as 0, so the receiver cannot tell zero
        /// from absent.
        /// </summary>
        [DataMember(EmitDefaultValue = false, IsRequired = false, Order = 2)]
        public int LicenseServerPort { get; set; }
        [DataMember(EmitDefaultValue = false, IsRequired = false, Order = 2)]
        public string DesktopGroupName { get; set; }
        [DataMember(EmitDefaultValue = false, IsRequired = false, Order = 2)]
        public string DesktopGroupId { get; set; }
        [DataMember(EmitDefaultValue = false, IsRequired = false, Order = 2)]
        public string FarmName { get; set; }
        [DataMember(EmitDefaultValue = false, IsRequired = false, Order = 2)]
        public string FarmId { get; set; }

        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// Properties names the items to query, and GetReply returns their values as key/value pairs.
    /// </summary>
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class QueryExpression : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly",
            Justification = "This is part of the protocol, shouldn't be changed")]
        public IList<string> Properties { get; set; }
    }

    /// <summary>
    /// Payload of IDynamicDataQuery.Get. The optional strings are left out when null, but
    /// CallbackDelay and MinimumDelayBetweenCallbacks are always written, even when 0.
    /// </summary>
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class GetRequest : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public QueryExpression Query { get; set; }

        [DataMember(EmitDefaultValue = false, IsRequired = false)]
        public string QueryId { get; set; }

        [DataMember(EmitDefaultValue = false, IsRequired = false)]
        public string ControllerData              { get; set; }

        [DataMember]
        public int CallbackDelay { get; set; }

        [DataMember]
        public int MinimumDelayBetweenCallbacks { get; set; }

        [DataMember(EmitDefaultValue = false, IsRequired = false)]
        public string StartFromTimestamp { get; set; }

        /// <summary>
        /// Endpoints that callbacks could be sent to. Null omits the element entirely.
        /// </summary>
        [DataMember(EmitDefaultValue = false, IsRequired = false)]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly",
            Justification = "This is part of the protocol, shouldn't be changed")]
        public IList<ServiceReference> SinkServices { get; set; }

        /// <summary>
        /// Left out of the XML when 0, so an unset period and an explicit 0 look the same to the
        /// receiver.
        /// </summary>
        [DataMember(EmitDefaultValue = false, IsRequired = false)]
        public int KeepAlivePeriod { get; set; }
    }

    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class GetReply : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember(EmitDefaultValue = false, IsRequired = false)]
        public string Timestamp { get; set; }

        /// <summary>
        /// KeyValuePair&lt;string, string&gt; serializes as a generated pair type with Key and
        /// Value elements, and duplicate keys are kept because this is a list, not a dictionary.
        /// </summary>
        [DataMember]
        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", 
            Justification = "This is part of the protocol, cannot be changed")]
        public IList<KeyValuePair<string, string>> Properties { get; set; }
    }

    [ServiceContract(Namespace = Constants.TRINITY_NAMESPACE, SessionMode = SessionMode.Allowed, ProtectionLevel = ProtectionLevel.EncryptAndSign)]
    public interface IDynamicDataQuery
    {
        [OperationContract]
        [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "Get", Justification = "This is part of the protocol, shouldn't be changed")]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        GetReply Get(GetRequest request);
    }

    /// <summary>
    /// All three strings are plain DataMembers, so a null value is still written, as a nil element.
    /// </summary>
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class EndpointReference : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public string Address { get; set; }

        [DataMember]
        public string Binding { get; set; }

        [DataMember]
        public string Contract { get; set; }
    }

    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class ServiceReference : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly",
            Justification = "This is part of the protocol, shouldn't be changed")]
        public IList<EndpointReference> Endpoints { get; set; }
    }

    /// <summary>
    /// Token is left out when null, but Timeout is always sent.
    /// </summary>
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class ReservationToken : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember(EmitDefaultValue = false, IsRequired = false)]
        public string Token { get; set; }

        [DataMember]
        public int Timeout { get; set; }
    }

    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class Ticket : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        [SuppressMessage("Microsoft.Naming", "CA1721:PropertyNamesShouldNotMatchGetMethods",
            Justification = "This is part of the CBP protocol, shouldn't be changed")]
        public string Type { get; set; }

        [DataMember]
        public string Data { get; set; }
    }

    /// <summary>
    /// Without Order, members go out alphabetically (AddressTypesRequested, BrokeringToken,
    /// DirtyWorkstationOnConnect, and so on through Timeout). Protocol, with Order = 2, comes after
    /// all of them.
    /// </summary>
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class PrepareRequest : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember(EmitDefaultValue = false, IsRequired = false)]
        public Ticket Ticket { get; set; }

        [DataMember]
        public int Timeout { get; set; }

        [DataMember(EmitDefaultValue = false, IsRequired = false)]
        public string LaunchToken { get; set; }

        [DataMember(EmitDefaultValue = false, IsRequired = false)]
        public ReservationToken ReservationToken { get; set; }

        [DataMember(EmitDefaultValue = false, IsRequired = false)]
        public string BrokeringToken { get; set; }

        /// <summary>
        /// Always written, so false is sent explicitly rather than omitted.
        /// </summary>
        [DataMember]
        public bool DirtyWorkstationOnConnect { get; set; }

        [DataMember(EmitDefaultValue = false, IsRequired = false)]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly",
            Justification = "This is part of the protocol, shouldn't be changed")]
        public IList<ServiceReference> TicketServices { get; set; }

        [DataMember(EmitDefaultValue = false, IsRequired = false)]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly",
            Justification = "This is part of the protocol, shouldn't be changed")]
        public IList<AddressType> AddressTypesRequested { get; set; }

        [DataMember(EmitDefaultValue = false, IsRequired = false)]
        [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes", MessageId = "System.Xml.XmlNode",
            Justification = "Breaks WCF to use IXpathNavigable")]
        public XmlElement Settings { get; set; }

        [DataMember(EmitDefaultValue = false, IsRequired = false)]
        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly",
            Justification = "This is part of the protocol, shouldn't be changed")]
        public IList<KeyValuePair<string, string>> SessionProperties { get; set; }
        /// <summary>
        /// A null Protocol is left out, so a receiver whose contract lacks this member is
        /// unaffected when it is unset, and ExtensionData keeps it otherwise.
        /// </summary>
        [DataMember(EmitDefaultValue = false, IsRequired = false, Order = 2)]
        public string Protocol { get; set; }
    }

    /// <summary>
    /// One entry of PrepareReply.Addresses. AddressType says how AddressValue is to be read, and
    /// Ports, with Order = 2, is written after both.
    /// </summary>
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class Address : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public AddressType AddressType { get; set; }

        [DataMember]
        public string AddressValue { get; set; }

        [DataMember(EmitDefaultValue = false, IsRequired = false, Order = 2)]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly",
            Justification = "Consistency with declarations")]
        public IList<int> Ports { get; set; }
    }

    /// <summary>
    /// Addresses is left out when null, so a Failed or Overloaded reply can carry Result alone.
    /// </summary>
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class PrepareReply : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public PrepareResult Result { get; set; }

        [DataMember(EmitDefaultValue = false, IsRequired = false)]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly",
            Justification = "This is part of the protocol, shouldn't be changed")]
        public IList<Address> Addresses { get; set; }
    }

    /// <summary>
    /// PrepareSession raises its errors as Fault details, so callers should expect
    /// FaultException&lt;Fault&gt; alongside a non-Success PrepareResult.
    /// </summary>
    [ServiceContract(Namespace = Constants.TRINITY_NAMESPACE, SessionMode = SessionMode.Allowed, ProtectionLevel = ProtectionLevel.EncryptAndSign)]
    public interface ILaunch
    {
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        PrepareReply PrepareSession(PrepareRequest request);
    }

    /// <summary>
    /// Shared input of all three ISessionManager operations. Sessions and MaximumWaitTime are
    /// always written, and a null list goes out as a nil element.
    /// </summary>
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class SessionList : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly",
            Justification = "This is part of the protocol, shouldn't be changed")]
        public IList<string> Sessions { get; set; }

        [DataMember]
        public int MaximumWaitTime { get; set; }
    }

    /// <summary>
    /// Second argument of ISessionManager.SendMessage. Style needs a defined MessageStyle value
    /// because the enum has no zero member.
    /// </summary>
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class Message : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public string Text { get; set; }

        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public MessageStyle Style { get; set; }
    }

    /// <summary>
    /// Failed lists the entries that the operation could not handle. An empty or null list is how a
    /// full success shows.
    /// </summary>
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class Reply : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly",
            Justification = "This is part of the protocol, shouldn't be changed")]
        public IList<string> Failed { get; set; }
    }

    /// <summary>
    /// Each operation takes a SessionList and returns a Reply naming failures. SendMessage has two
    /// parameters, so both are wrapped together in one request message.
    /// </summary>
    [ServiceContract(Namespace = Constants.TRINITY_NAMESPACE, SessionMode = SessionMode.Allowed, ProtectionLevel = ProtectionLevel.EncryptAndSign)]
    public interface ISessionManager
    {
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        Reply Disconnect(SessionList sessions);
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        Reply LogOff(SessionList sessions);
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        Reply SendMessage(SessionList sessions, Message message);
    }

    /// <summary>
    /// Internal, so only this assembly names the value directly. Being const, it is compiled into
    /// each attribute that uses it.
    /// </summary>
    internal static class Constants
    {
        /// <summary>
        /// Every DataContract, ServiceContract and FaultContract here uses this value, so changing
        /// it renames the whole contract on the wire.
        /// </summary>
        internal const string TRINITY_NAMESPACE = "http://schemas.obrotro.com/CBP";
    }
}
