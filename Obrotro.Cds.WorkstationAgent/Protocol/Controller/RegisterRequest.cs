using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Xml;
using Obrotro.Cds.Protocol.Worker;

namespace Obrotro.Cds.Protocol.Controller
{
    [DebuggerStepThrough]
    [GeneratedCode( "System.Runtime.Serialization", "3.0.0.0" )]
    [DataContract( Name = "RegisterRequest", Namespace = "http://schemas.obrotro.com/CBP" )]
    public class RegisterRequest : IExtensibleDataObject
    {
        private ExtensionDataObject extensionDataField;
        private CapabilityDescription[] CapabilitiesField;
        private ServiceReference CurrentReplicaField;
        private string IdField;
        private RegisterReason ReasonField;
        private ServiceReference[] ReplicasTriedField;
        private ServiceReference[] ServicesField;
        private XmlElement WorkerInformationField;

        public ExtensionDataObject ExtensionData
        {
            get { return extensionDataField; }
            set { extensionDataField = value; }
        }

        [DataMember( IsRequired = true )]
        public string Id
        {
            get { return IdField; }
            set { IdField = value; }
        }

        [DataMember( IsRequired = true )]
        public ServiceReference[] Services
        {
            get { return ServicesField; }
            set { ServicesField = value; }
        }

        [DataMember( IsRequired = true )]
        public CapabilityDescription[] Capabilities
        {
            get { return CapabilitiesField; }
            set { CapabilitiesField = value; }
        }

        /// <summary>
        /// Any Xml served by the worker.
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        public XmlElement WorkerInformation
        {
            get { return WorkerInformationField; }
            set { WorkerInformationField = value; }
        }

        [DataMember( EmitDefaultValue = false )]
        public ServiceReference CurrentReplica
        {
            get { return CurrentReplicaField; }
            set { CurrentReplicaField = value; }
        }

        [DataMember( IsRequired = true )]
        public RegisterReason Reason
        {
            get { return ReasonField; }
            set { ReasonField = value; }
        }

        [DataMember( IsRequired = true )]
        public ServiceReference[] ReplicasTried
        {
            get { return ReplicasTriedField; }
            set { ReplicasTriedField = value; }
        }
    }
}
