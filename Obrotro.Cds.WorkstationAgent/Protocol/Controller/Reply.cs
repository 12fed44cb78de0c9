using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace Obrotro.Cds.Protocol.Controller
{
    [GeneratedCode( "System.Runtime.Serialization", "3.0.0.0" )]
    [DataContract( Name = "Reply", Namespace = "http://schemas.obrotro.com/CBP" )]
    [DebuggerStepThrough]
    public class Reply : IExtensibleDataObject
    {
        private ExtensionDataObject extensionDataField;
        private bool ResultField;

        public ExtensionDataObject ExtensionData
        {
            get { return extensionDataField; }
            set { extensionDataField = value; }
        }

        [DataMember]
        public bool Result
        {
            get { return ResultField; }
            set { ResultField = value; }
        }
    }
}
