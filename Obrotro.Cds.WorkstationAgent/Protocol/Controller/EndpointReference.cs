using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Obrotro.Cds.Protocol.Controller
{
    /// <summary>
    /// Provide a means of invoking a service, using the specified binding and address.
    /// Endpoint reference have the WS-Addressing Endpoint Reference semantics.
    /// The 'Contract' element is used to identity the set of methods to use.
    /// </summary>
    [DebuggerStepThrough]
    [GeneratedCode( "System.Runtime.Serialization", "3.0.0.0" )]
    [DataContract( Name = "EndpointReference", Namespace = "http://schemas.obrotro.com/CBP" )]
    public class EndpointReference : IExtensibleDataObject
    {
        private ExtensionDataObject extensionDataField;
        private string AddressField;
        private string BindingField;
        private string ContractField;

        public ExtensionDataObject ExtensionData
        {
            get { return extensionDataField; }
            set { extensionDataField = value; }
        }

        /// <summary>
        /// WCF address.
        /// </summary>
        [DataMember]
        public string Address
        {
            get { return AddressField; }
            set { AddressField = value; }
        }

        /// <summary>
        /// WCF binding. Note that hosts or ports in the binding are ignored.
        /// Hosts or ports come from the address.
        /// </summary>
        [DataMember]
        public string Binding
        {
            get { return BindingField; }
            set { BindingField = value; }
        }

        /// <summary>
        /// Canonical contract name.
        /// </summary>
        [DataMember]
        public string Contract
        {
            get { return ContractField; }
            set { ContractField = value; }
        }
    }
}
