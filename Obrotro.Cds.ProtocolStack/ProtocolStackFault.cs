/*
 * Every IProtocolStack operation declares this fault detail, so the service can return a typed
 * fault holding a reason, a message and an exception type name.
 */
using System.Runtime.Serialization;

namespace Obrotro.Cds.ProtocolStack
{
    [DataContract(Namespace = Constants.PROTOCOL_NAMESPACE)]
    public class ProtocolStackFault : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData
        {
            get { return m_extData; }
            set { m_extData = value; }
        }

        private ExtensionDataObject m_extData;

        [DataMemberAttribute]
        public string Reason
        {
            get { return m_reason; }
            set { m_reason = value; }
        }

        [DataMemberAttribute]
        public string Message
        {
            get { return m_message; }
            set { m_message = value; }
        }

        /// <summary>
        /// Sent as a string, so the client gets the type name without needing to load the exception
        /// type itself.
        /// </summary>
        [DataMemberAttribute]
        public string ExceptionType
        {
            get { return m_exceptionType; }
            set { m_exceptionType = value; }
        }

        private string m_reason;
        private string m_message;
        private string m_exceptionType;
    }
}
