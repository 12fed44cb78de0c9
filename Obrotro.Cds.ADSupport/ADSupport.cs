using Obrotro.Cds.CdsUtilities;
using System.Xml.Serialization;
using System.IO;
using System.Security.Principal;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Net.Sockets;
 
namespace Obrotro.Cds.ADSupport
{
    /// <summary>
    /// Methods to instantiate Obrotro Active Directory Support
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces", Justification = "Will be fixed in re-write")]
    public static class ADSupport
    {
        /// <summary>
        /// Static factory for instances of IADSupportProvider to provide service registration functionality. The primary service user is the Broker Control Center.
        /// </summary>
        /// <returns>IADSupportProvider that implements the ADSupportProvider logic</returns>
        public static IADSupportProvider CreateProvider()
        {
            // A new provider is returned on every call. Nothing is cached or shared between
            // callers.
            return new ADProvider();
        }

        /// <summary>
        /// Static factory for instances of IADSupportProvider to provide read only service connection point functionality based on the HKLM\Software\Obrotro\DesktopServer registry key.
        /// </summary>
        /// <param name="controllers">A list of AD Controllers</param>
        /// <param name="sids">The AD Generated security identider for the corresponding controllers</param>
        /// <param name="endpointPattern">A pattern for scp endpoint URIs</param>
        /// <param name="supportMultipleForestEnvironment">If true then do not perform group membership checks and do not create domaininfo and scp ckeching threads</param>
        /// <returns>IADSupportProvider that implements the ADSupportProvider logic</returns>
        public static IADSupportProvider CreateVdaRegistryBasedProvider(string[] controllers, SecurityIdentifier[] sids, string endpointPattern, bool supportMultipleForestEnvironment)
        {
            // The arguments are passed on without checking here. Whether controllers and sids must
            // have the same length is decided by the provider.
            return new VdaRegistryBasedADProvider(controllers, sids, endpointPattern, supportMultipleForestEnvironment);
        }
    }

}
