/*
 * Carries one named monitoring value; GetSessionMonitoringInfo returns an array of these, and both
 * Key and Value travel as plain strings.
 */
using System.Runtime.Serialization;

namespace Obrotro.Cds.ProtocolStack
{
    [DataContract(Namespace = Constants.PROTOCOL_NAMESPACE)]
    public class MonitorInfoKeyValuePair : IExtensibleDataObject
    {
        /// <summary>
        /// Not a data member; the serializer puts elements it does not recognise here so they
        /// survive a round trip.
        /// </summary>
        public ExtensionDataObject ExtensionData
        {
            get { return m_extData; }
            set { m_extData = value; }
        }

        private ExtensionDataObject m_extData;

        [DataMemberAttribute]
        public string Key
        {
            get { return m_key; }
            set { m_key = value; }
        }

        [DataMemberAttribute]
        public string Value
        {
            get { return m_value; }
            set { m_value = value; }
        }

        private string m_key;
        private string m_value;
    }
}
