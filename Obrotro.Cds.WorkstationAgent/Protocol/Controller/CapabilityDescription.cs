using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Xml;

namespace Obrotro.Cds.Protocol.Controller
{
    /// <summary>
    /// Describe a single capability.
    /// </summary>
    [DataContract( Name = "CapabilityDescription", Namespace = "http://schemas.obrotro.com/CBP" )]
    [GeneratedCode( "System.Runtime.Serialization", "3.0.0.0" )]
    [DebuggerStepThrough]
    public class CapabilityDescription : IExtensibleDataObject
    {
        private ExtensionDataObject extensionDataField;
        private XmlElement DataField;
        private Capability NameField;

        public ExtensionDataObject ExtensionData
        {
            get { return extensionDataField; }
            set { extensionDataField = value; }
        }

        /// <summary>
        /// Capability name.
        /// </summary>
        [DataMember( IsRequired = true )]
        public Capability Name
        {
            get { return NameField; }
            set { NameField = value; }
        }

        /// <summary>
        /// Capability description in XML. Only some
        /// capabilities have data.
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        public XmlElement Data
        {
            get { return DataField; }
            set { DataField = value; }
        }
    }
}
