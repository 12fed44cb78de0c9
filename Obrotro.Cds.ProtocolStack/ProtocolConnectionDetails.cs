/*
 * Describes where a prepared session can be reached. PrepareForConnection returns it with a list
 * of address entries, a host name and a token. Unknown incoming members are kept in ExtensionData
 * and written back when the object is sent on.
 */
using System.Runtime.Serialization;

namespace Obrotro.Cds.ProtocolStack
{
    [DataContract(Namespace = Constants.PROTOCOL_NAMESPACE)]
    public class ProtocolConnectionDetails : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData
        {
            get { return extData; }
            set { extData = value; }
        }

        private ExtensionDataObject extData;

        /// <summary>
        /// Each element has its own address type, address and port list, so one connection can
        /// expose several endpoints.
        /// </summary>
        [DataMemberAttribute]
        public ProtocolIPPortDetails[] IPDetails
        {
            get { return m_IPDetails; }
            set { m_IPDetails = value; }
        }

        [DataMemberAttribute]
        public string Fqdn
        {
            get { return m_FQDN; }
            set { m_FQDN = value; }
        }

        [DataMemberAttribute]
        public string Token
        {
            get { return m_Token; }
            set { m_Token = value; }
        }

        private ProtocolIPPortDetails[] m_IPDetails;
        private string m_FQDN;
        private string m_Token;
    }
}
