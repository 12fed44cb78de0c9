using System;
using System.Linq;
using System.Net;
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
using System.ComponentModel;

namespace Obrotro.Cds.CdsUtilities
{
    /// <summary>
    /// Provides utility functions like getting Mac Address, interface details etc for the cds services.
    /// </summary>
    public static class IPHelperUtilities
    {
        /// <summary>
        /// Returns the physical address of the interface card which is capable of reaching the specified,destination IP address.
        /// </summary>
        /// <param name="destinationIPAddress">The destination IP address for which the MAC address is queried.</param>
        /// <returns>The physical address of interface that is capable of reaching the specified destination IP address.</returns>
        public static PhysicalAddress GetPhysicalAddressOfBestInterface(IPAddress destinationIPAddress)
        {
            // Throws ArgumentNullException for a null address; every Win32 failure below becomes a
            // Win32Exception, so a non-null return is always a real address.
            Log.TraceEntryExit("IpHelperUtilites.GetPhysicalAddressOfBestInterface with Dest address:'{0}' - entry", destinationIPAddress);
            if (destinationIPAddress == null)
            {
                throw new ArgumentNullException("destinationIPAddress");
            }

            PhysicalAddress macAddr = null;
            // The address family is passed along with the bytes so that IPv6 destinations take the
            // same path as IPv4 ones.
            Sockaddr inputAddress = new Sockaddr(destinationIPAddress.AddressFamily, destinationIPAddress.GetAddressBytes());

            uint ifIndex;
            // A non-zero return is a Win32 error code, not an interface index; ifIndex is only
            // meaningful when the result is 0.
            uint result = Win32API.GetBestInterfaceEx(ref inputAddress, out ifIndex);
            if (result == 0)
            {
                MIB_IFROW ifRow = new MIB_IFROW();
                // GetIfEntry looks up the row by dwIndex, so it must be set before the call.
                ifRow.dwIndex = ifIndex;
                result = Win32API.GetIfEntry(ref ifRow);
                if (result == 0)
                {
                    // Only the first dwPhysAddrLen bytes of bPhysAddr are valid. Copying the whole
                    // fixed array would append trailing zeros to the address.
                    byte[] macBytes = new byte[ifRow.dwPhysAddrLen];
                    Array.Copy(ifRow.bPhysAddr, macBytes, ifRow.dwPhysAddrLen);
                    macAddr = new PhysicalAddress(macBytes);
                }
                else
                {
                    Win32Exception e = new Win32Exception((int)result);
                    Log.TraceErr("GetIfEntry returned with error {0}, error code: {1}", e.Message, result);
                    throw e;
                }
            }
            else
            {
                Win32Exception e = new Win32Exception((int)result);
                Log.TraceErr("GetBestInterfaceEx returned with error {0}, error code: {1}", e.Message, result);
                throw e;
            }

            Log.TraceEntryExit("IpHelperUtilites.GetPhysicalAddressOfBestInterface - exit with MAC Address ='{0}'", macAddr);
            return macAddr;
        }


        /// <summary>
        /// Returns a string containing the IP address represented by hostName
        /// </summary>
        /// <param name="hostName">A string containing the DNS name of the host.</param>
        /// <returns>String containing the IP address of the host whose DNS name is specified by hostName</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public static string GetIPAddress(string hostName)
        {
            string ipString = String.Empty;
            try
            {
                // DNS failures, an empty address list and a null or empty host name all land in
                // the catch below, so the caller gets an empty string instead of an exception.
                IPHostEntry entry = Dns.GetHostEntry(hostName);
                // Resolved first address in the list
                //
                ipString = entry.AddressList[0].ToString();
                Log.TraceMsg("GetHostEntry for {0} returned {1}", hostName, ipString);
            }
            catch (Exception e)
            {
                Log.TraceErr("GetHostEntry({0}) threw exception: {1}.", hostName, e);
            }

            // The result is empty when resolution failed; callers that parse it get a
            // FormatException at that point.
            return ipString;
        }

        /// <summary>
        /// Returns the host IP address from the specified URI. The DNS host name in the URI will be resolved to an IP address.
        /// </summary>
        /// <param name="uri">The URI object whose host IP address needs to be retrieved.</param>
        /// <returns>IP address of the host present in the URI.</returns>
        public static IPAddress GetHostIPAddressFromUri(Uri uri)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }

            string ipAddress = String.Empty;

            // Check if Host name is DNS name or not.
            // If its DNS Name, then resolve and find the IP Address
            if (uri.HostNameType == UriHostNameType.IPv4 || uri.HostNameType == UriHostNameType.IPv6)
            {
                ipAddress = uri.Host;
            }
            else
            {
                ipAddress = IPHelperUtilities.GetIPAddress(uri.Host);
            }

            // If the DNS lookup failed, ipAddress is empty and Parse throws FormatException.
            // Resolution errors therefore surface here, not in GetIPAddress.
            return IPAddress.Parse(ipAddress);
        }
    }
}
