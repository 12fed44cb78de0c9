using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Xml;

namespace Obrotro.Cds.Protocol.Controller
{
    /// <summary>
    /// Result of a broker call.
    /// </summary>
    [GeneratedCode( "System.Runtime.Serialization", "3.0.0.0" )]
    [DebuggerStepThrough]
    [DataContract( Name = "ValidateReply", Namespace = "http://schemas.obrotro.com/CBP" )]
    public class ValidateReply : IExtensibleDataObject
    {
        private ExtensionDataObject extensionDataField;
        private Credentials CredentialsField;
        private XmlElement SettingsField;
        private ValidateResult ValidateResultField;

        public ExtensionDataObject ExtensionData
        {
            get { return extensionDataField; }
            set { extensionDataField = value; }
        }

        /// <summary>
        /// Client credential
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        public Credentials Credentials
        {
            get { return CredentialsField; }
            set { CredentialsField = value; }
        }

        /// <summary>
        /// Xml settings
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        public XmlElement Settings
        {
            get { return SettingsField; }
            set { SettingsField = value; }
        }

        /// <summary>
        /// Outcome of broker. Any result other than success must be
        /// applied by the broker implementation in a way that prevent
        /// the bootstrap from succeeding. Thus on re-entrancy, the result
        /// must be the same.
        /// </summary>
        [DataMember]
        public ValidateResult ValidateResult
        {
            get { return ValidateResultField; }
            set { ValidateResultField = value; }
        }
    }

}
