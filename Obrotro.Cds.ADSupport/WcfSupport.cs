using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Obrotro.Cds.ADSupport
{
    public interface IWcfSupport
    {
        string FindClientFriendlyIPAddress(OperationContext operationContext);
    }

    public class WcfSupport : IWcfSupport
    {
        /// <summary>
        /// The caller's IP address as the transport saw it, or null when it is not known.
        /// </summary>
        public string FindClientFriendlyIPAddress(OperationContext operationContext)
        {
            if (operationContext == null || operationContext.IncomingMessageProperties == null)
            {
                return null;
            }
            object property;
            if (!operationContext.IncomingMessageProperties.TryGetValue(RemoteEndpointMessageProperty.Name, out property))
            {
                return null;
            }
            return ((RemoteEndpointMessageProperty)property).Address;
        }
    }
}
