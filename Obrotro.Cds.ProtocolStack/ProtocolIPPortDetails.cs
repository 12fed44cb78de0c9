/*
 * Holds one address entry inside ProtocolConnectionDetails.IPDetails, pairing an address string
 * and its type label with the ports open on it.
 */
using System.Runtime.Serialization;

namespace Obrotro.Cds.ProtocolStack
{
    [DataContract(Namespace = Constants.PROTOCOL_NAMESPACE)]
    public class ProtocolIPPortDetails : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData
        {
            get { return extData; }
            set { extData = value; }
        }

        private ExtensionDataObject extData;

        [DataMemberAttribute]
        public string IPAddressType
        {
            get { return m_IPAddressType; }
            set { m_IPAddressType = value; }
        }

        [DataMemberAttribute]
        public string IPAddress
        {
            get { return m_IPAddress; }
            set { m_IPAddress = value; }
        }

        [DataMemberAttribute]
        public int[] Ports
        {
            get { return m_Ports; }
            set { m_Ports = value; }
        }

        /// <summary>
        /// The order of these fields has no effect on the wire; with no Order set,
        /// DataContractSerializer writes members alphabetically, so IPAddress, IPAddressType,
        /// Ports.
        /// </summary>
        private string m_IPAddress;
        private string m_IPAddressType;
        private int[] m_Ports;
    }
}
