using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace Obrotro.Cds.Protocol.Controller
{
    [GeneratedCode( "System.Runtime.Serialization", "3.0.0.0" )]
    [DataContract( Name = "NotifyReply", Namespace = "http://schemas.obrotro.com/CBP" )]
    [DebuggerStepThrough]
    public class NotifyReply : IExtensibleDataObject
    {
        private ExtensionDataObject extensionDataField;
        private bool CancelRegistrationField;
        private int KeepAlivePeriodField;

        public ExtensionDataObject ExtensionData
        {
            get { return extensionDataField; }
            set { extensionDataField = value; }
        }

        [DataMember]
        public bool CancelRegistration
        {
            get { return CancelRegistrationField; }
            set { CancelRegistrationField = value; }
        }

        [DataMember]
        public int KeepAlivePeriod
        {
            get { return KeepAlivePeriodField; }
            set { KeepAlivePeriodField = value; }
        }
    }
}
