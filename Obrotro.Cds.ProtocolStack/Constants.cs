/*
 * Holds the XML namespace that the service contract and data contracts share.
 */
namespace Obrotro.Cds.ProtocolStack {
    internal static class Constants {
        internal const string PROTOCOL_NAMESPACE = "http://Obrotro.Cds.ProtocolStack";
    }
}
