using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Obrotro.Cds.Protocol.Controller
{
    /// <summary>
    /// A Fault is thrown by the Registrar
    /// </summary>
    [GeneratedCode( "System.Runtime.Serialization", "3.0.0.0" )]
    [DebuggerStepThrough]
    [DataContract( Name = "Fault", Namespace = "http://schemas.obrotro.com/CBP" )]
    public class Fault : IExtensibleDataObject
    {
        private ExtensionDataObject extensionDataField;
        private string MessageField;
        private ErrorType ReasonField;

        public ExtensionDataObject ExtensionData
        {
            get { return extensionDataField; }
            set { extensionDataField = value; }
        }

        /// <summary>
        /// Context specific error message.
        /// </summary>
        [DataMember]
        public string Message
        {
            get { return MessageField; }
            set { MessageField = value; }
        }

        /// <summary>
        /// Provide an enumeration that can be used to consolidate (map to) one of many implementation specipic errors.
        /// </summary>
        [DataMember]
        public ErrorType Reason
        {
            get { return ReasonField; }
            set { ReasonField = value; }
        }
    }
}
