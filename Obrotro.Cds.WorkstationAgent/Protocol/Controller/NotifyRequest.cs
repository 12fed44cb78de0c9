using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Collections.Generic;

namespace Obrotro.Cds.Protocol.Controller
{
    /// <summary>
    /// Notify request raised by the worker. Name value pair is an alternative
    /// to replace data that is getting to be to big to pass via NotifyRequest.
    /// </summary>
    [GeneratedCode( "System.Runtime.Serialization", "3.0.0.0" )]
    [DataContract( Name = "NotifyRequest", Namespace = "http://schemas.obrotro.com/CBP" )]
    [DebuggerStepThrough]
    public class NotifyRequest : IExtensibleDataObject
    {
        private ExtensionDataObject extensionDataField;
        private string ControllerDataField;
        private string PreviousTimeStampField;
        private KeyValuePair<string, string>[] PropertiesField;
        private string QueryIdField;
        private string TimeStampField;

        public ExtensionDataObject ExtensionData
        {
            get { return extensionDataField; }
            set { extensionDataField = value; }
        }

        [DataMember]
        public string ControllerData
        {
            get { return ControllerDataField; }
            set { ControllerDataField = value; }
        }

        [DataMember]
        public string PreviousTimeStamp
        {
            get { return PreviousTimeStampField; }
            set { PreviousTimeStampField = value; }
        }

        [DataMember]
        public KeyValuePair<string, string>[] Properties
        {
            get { return PropertiesField; }
            set { PropertiesField = value; }
        }

        [DataMember]
        public string QueryId
        {
            get { return QueryIdField; }
            set { QueryIdField = value; }
        }

        [DataMember]
        public string TimeStamp
        {
            get { return TimeStampField; }
            set { TimeStampField = value; }
        }
    }
}
