using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace Obrotro.Cds.Protocol.Controller
{
    [GeneratedCode( "System.Runtime.Serialization", "3.0.0.0" )]
    [DataContract( Name = "DeregisterRequest", Namespace = "http://schemas.obrotro.com/CBP" )]
    [DebuggerStepThrough]
    public class DeregisterRequest : IExtensibleDataObject
    {
        private ExtensionDataObject extensionDataField;
        private string IdField;
        private DeregisterReason ReasonField;

        public ExtensionDataObject ExtensionData
        {
            get { return extensionDataField; }
            set { extensionDataField = value; }
        }

        [DataMember]
        public string Id
        {
            get { return IdField; }
            set { IdField = value; }
        }

        [DataMember]
        public DeregisterReason Reason
        {
            get { return ReasonField; }
            set { ReasonField = value; }
        }
    }
}
