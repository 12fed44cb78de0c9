/*
 * Platform-invoke declarations, and the marshalling types they need, for two jobs. The IP helper
 * functions find which interface routes to an address and read that interface's statistics row.
 * The LSA functions purge Kerberos tickets and read or enumerate account rights. Every function
 * reports failure through its return value rather than an exception, so callers must compare each
 * NTSTATUS with STATUS_SUCCESS, or each uint result with zero. Handles from LsaOpenPolicy are
 * closed with LsaClose, and those from LsaConnectUntrusted with LsaDeregisterLogonProcess.
 */
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Obrotro.Cds.CdsUtilities
{
    /// <summary>
    /// Declarations of the Windows IP helper and LSA functions that IPHelperUtilities and
    /// LSAUtilities call.
    /// </summary>
    internal static class Win32API
    {
        /// <summary>
        /// Returns a Win32 error code, zero on success; the index it returns is the value to place
        /// in MIB_IFROW.dwIndex.
        /// </summary>
        [DllImport("iphlpapi.dll")]
        internal static extern uint GetBestInterfaceEx(ref Sockaddr destinationAddress, out uint bestInterfaceIndex);

        /// <summary>
        /// The row is in/out: the caller sets dwIndex first, and the function fills in the
        /// remaining fields.
        /// </summary>
        [DllImport("iphlpapi.dll")]
        internal static extern uint GetIfEntry(ref MIB_IFROW row);

        /// <summary>
        /// Opens an untrusted connection, which needs no special privilege; the handle is released
        /// with LsaDeregisterLogonProcess.
        /// </summary>
        [DllImport("secur32.dll")]
        internal static extern NTSTATUS LsaConnectUntrusted(out IntPtr lsaHandle);

        /// <summary>
        /// The package number returned here identifies the package in LsaCallAuthenticationPackage.
        /// </summary>
        [DllImport("secur32.dll")]
        internal static extern NTSTATUS LsaLookupAuthenticationPackage(IntPtr lsaHandle, LSA_STRING packageName, out uint authenticationPackage);

        /// <summary>
        /// The request is a class, so it marshals as a pointer; submitBufferLength must match its
        /// marshalled size. protocolStatus carries the package's own result, separate from the
        /// call's return value.
        /// </summary>
        [DllImport("secur32.dll")]
        internal static extern NTSTATUS LsaCallAuthenticationPackage(IntPtr lsaHandle, uint authenticationPackage, KERB_PURGE_TKT_CACHE_REQUEST submitBuffer, uint submitBufferLength, out IntPtr returnBuffer, out uint returnBufferLength, out NTSTATUS protocolStatus);

        [DllImport("secur32.dll")]
        internal static extern NTSTATUS LsaDeregisterLogonProcess(IntPtr lsaHandle);

        /// <summary>
        /// Both string and attributes are classes, marshalled by reference; the attributes object
        /// is expected to be all zero.
        /// </summary>
        [DllImport("Advapi32.dll")]
        internal static extern NTSTATUS LsaOpenPolicy(LSA_UNICODE_STRING systemName, LSA_OBJECT_ATTRIBUTES objectAttributes, ACCESS_MASK desiredAccess, ref IntPtr policyHandle);

        /// <summary>
        /// accountSid is the binary form of a SID; the returned buffer is an array of countOfRights
        /// LSA_UNICODE_STRING entries, released with LsaFreeMemory.
        /// </summary>
        [DllImport("Advapi32.dll")]
        internal static extern NTSTATUS LsaEnumerateAccountRights(IntPtr policyHandle, byte[] accountSid, out IntPtr userRights, out int countOfRights);

        /// <summary>
        /// The returned buffer is an array of countReturned LSA_ENUMERATION_INFORMATION entries,
        /// released with LsaFreeMemory.
        /// </summary>
        [DllImport("Advapi32.dll")]
        internal static extern NTSTATUS LsaEnumerateAccountsWithUserRight(IntPtr policyHandle, LSA_UNICODE_STRING userRight, out IntPtr enumerationBuffer, out int countReturned);

        [DllImport("Advapi32.dll")]
        internal static extern NTSTATUS LsaFreeMemory(IntPtr buffer);

        [DllImport("Advapi32.dll")]
        internal static extern NTSTATUS LsaClose(IntPtr objectHandle);
    }

    /// <summary>
    /// Backed by uint so that codes with the high bit set fit without unchecked casts.
    /// </summary>
    internal enum NTSTATUS : uint
    {
        STATUS_SUCCESS = 0x00000000,
        SEC_E_KDC_UNABLE_TO_REFER = 0x80090341
    }

    [Flags]
    internal enum ACCESS_MASK : uint
    {
        PolicyExecute = 0x00020801
    }

    internal enum KERB_PROTOCOL_MESSAGE_TYPE
    {
        KerbPurgeTicketCacheMessage = 6
    }

    /// <summary>
    /// An ANSI LSA string; a class so that it is passed by reference.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal class LSA_STRING
    {
        public ushort Length;
        public ushort MaximumLength;
        [MarshalAs(UnmanagedType.LPStr)]
        public string Buffer;

        public LSA_STRING(string value)
        {
            Buffer = value;
            // Length counts characters without the terminator and MaximumLength includes it: "abc"
            // gives 3 and 4.
            Length = (ushort)value.Length;
            MaximumLength = (ushort)(value.Length + 1);
        }

        public string Value
        {
            get { return Buffer; }
        }
    }

    /// <summary>
    /// A counted UTF-16 LSA string; a class so that it is passed by reference.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal class LSA_UNICODE_STRING
    {
        public ushort Length;
        public ushort MaximumLength;
        public IntPtr Buffer;

        /// <summary>
        /// Leaves Buffer zero, which marshals as a null string.
        /// </summary>
        public LSA_UNICODE_STRING()
        {
        }

        public LSA_UNICODE_STRING(string value)
        {
            // Allocates unmanaged memory that this class never frees; the owner must release
            // Buffer with Marshal.FreeHGlobal.
            Buffer = Marshal.StringToHGlobalUni(value);
            // Lengths are in bytes, two per UTF-16 character: "abc" gives Length 6 and
            // MaximumLength 8 including the terminator. Strings over 32766 characters wrap the
            // ushort.
            Length = (ushort)(value.Length * 2);
            MaximumLength = (ushort)(Length + 2);
        }

        public string Value
        {
            // Reads exactly Length/2 characters, so no terminator is needed.
            get { return Marshal.PtrToStringUni(Buffer, Length / 2); }
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    internal class LSA_OBJECT_ATTRIBUTES
    {
        public int Length;
        public IntPtr RootDirectory;
        public IntPtr ObjectName;
        public uint Attributes;
        public IntPtr SecurityDescriptor;
        public IntPtr SecurityQualityOfService;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct LSA_ENUMERATION_INFORMATION
    {
        /// <summary>
        /// Points into the buffer the LSA returned, so it is valid only until that buffer is freed.
        /// </summary>
        public IntPtr Sid;
    }

    /// <summary>
    /// A purge request for the caller's own logon session and every ticket in it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal class KERB_PURGE_TKT_CACHE_REQUEST
    {
        /// <summary>
        /// Left at their defaults, the zero LogonId and zero name buffers make up the whole-session
        /// purge described above.
        /// </summary>
        public KERB_PROTOCOL_MESSAGE_TYPE MessageType;
        public uint LogonIdLowPart;
        public int LogonIdHighPart;
        public ushort ServerNameLength;
        public ushort ServerNameMaximumLength;
        public IntPtr ServerNameBuffer;
        public ushort RealmNameLength;
        public ushort RealmNameMaximumLength;
        public IntPtr RealmNameBuffer;
    }

    /// <summary>
    /// A SOCKADDR_IN or SOCKADDR_IN6 with port 0.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Sockaddr
    {
        public short Family;
        public ushort Port;
        /// <summary>
        /// Two bytes of family, two of port and 24 of data make 28 bytes, the size of SOCKADDR_IN6.
        /// An IPv4 address occupies data bytes 0 to 3. An IPv6 address occupies bytes 4 to 19,
        /// leaving the trailing scope ID as zero.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 24)]
        public byte[] Data;

        public Sockaddr(AddressFamily family, byte[] address)
        {
            Family = (short)family;
            Port = 0;
            Data = new byte[24];
            // IPv6 has a 4-byte flow info before the address.
            Array.Copy(address, 0, Data, family == AddressFamily.InterNetworkV6 ? 4 : 0, address.Length);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct MIB_IFROW
    {
        /// <summary>
        /// The native row is a fixed layout, so these inline sizes must match it exactly.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string wszName;
        public uint dwIndex;
        public uint dwType;
        public uint dwMtu;
        public uint dwSpeed;
        public uint dwPhysAddrLen;
        /// <summary>
        /// Only the first dwPhysAddrLen bytes hold the address.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] bPhysAddr;
        public uint dwAdminStatus;
        public uint dwOperStatus;
        public uint dwLastChange;
        /// <summary>
        /// 32-bit counters that wrap back to zero on a busy interface.
        /// </summary>
        public uint dwInOctets;
        public uint dwInUcastPkts;
        public uint dwInNUcastPkts;
        public uint dwInDiscards;
        public uint dwInErrors;
        public uint dwInUnknownProtos;
        public uint dwOutOctets;
        public uint dwOutUcastPkts;
        public uint dwOutNUcastPkts;
        public uint dwOutDiscards;
        public uint dwOutErrors;
        public uint dwOutQLen;
        public uint dwDescrLen;
        /// <summary>
        /// Only the first dwDescrLen bytes hold the description.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public byte[] bDescr;
    }
}
