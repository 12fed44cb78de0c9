/*
 * Wraps Windows LSA calls made through Win32API for three jobs: purging the Kerberos ticket cache
 * of the current logon, listing the rights held by one account, and listing the accounts that hold
 * one right. Each public method opens an LSA connection or policy handle and checks the NTSTATUS
 * of every call. On failure it logs and throws LsaUtilityException carrying that status. Buffers
 * allocated by LSA and the handle itself are released in nested finally blocks, innermost first,
 * and a failed release is only logged so it never replaces an exception already in flight.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;
using System.Security.Permissions;

namespace Obrotro.Cds.CdsUtilities
{
    /// <summary>
    /// Provides utility functions to pass, purge or get the KerberosTicket.
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1705:LongAcronymsShouldBePascalCased")]
    public static class LSAUtilities
    {
        #region Kerberos Cache Purge

        /// <summary>
        /// Purges the kerberos ticket cache for the current logon.
        /// </summary>
        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", Justification = "This issue should be fixed - see CPR185624")]
        public static void PurgeKerberosTicketCacheForCurrentLogOn()
        {
            // The handle stays unused until LsaConnectUntrusted fills it; nothing here reads its
            // initial value.
            IntPtr lsa = new IntPtr();
            UInt32 kerberosAuthPackage = 0;
            NTSTATUS status = NTSTATUS.STATUS_SUCCESS;
            Log.TraceEntryExit("Entering PurgeKerberosTicketCache");

            // A failed connect throws before the try block, so the finally below never deregisters
            // a handle that was not obtained.
            status = Win32API.LsaConnectUntrusted(out lsa);
            if (status != NTSTATUS.STATUS_SUCCESS)
            {
                Log.TraceMsg("LsaConnectUntrusted failed, status code = {0}", status);
                throw new LsaUtilityException("LsaConnectUntrusted failed", status);
            }

            // From here on every exit path, including the throws inside, passes through
            // LsaDeregisterLogonProcess.
            try
            {
                LSA_STRING kerberos = new LSA_STRING("Kerberos");
                Log.TraceMsg("connect success, attempt to find package '{0}'", kerberos.Value);
                // The lookup turns the package name into the numeric package id that
                // LsaCallAuthenticationPackage needs as its second argument.
                status = Win32API.LsaLookupAuthenticationPackage(lsa, kerberos, out kerberosAuthPackage);
                if (status != NTSTATUS.STATUS_SUCCESS)
                {
                    Log.TraceMsg("LsaLookupAuthenticationPackage failed, status code = {0}", status);
                    throw new LsaUtilityException("LsaLookupAuthenticationPackage failed", status);
                }

                // Only the message type is set, so every other field of the request keeps its
                // default value.
                KERB_PURGE_TKT_CACHE_REQUEST request = new KERB_PURGE_TKT_CACHE_REQUEST();
                request.MessageType = KERB_PROTOCOL_MESSAGE_TYPE.KerbPurgeTicketCacheMessage;

                IntPtr returnBuffer;
                uint returnSize;
                NTSTATUS subStatus;
                Log.TraceMsg("Call authentication package with purge request...");
                // The request size passed is the struct's marshaled size. The call reports two
                // results: status is the outcome of the call itself, and subStatus is the Kerberos
                // package's own result.
                status = Win32API.LsaCallAuthenticationPackage(lsa, kerberosAuthPackage, request, (uint)Marshal.SizeOf(request), out returnBuffer, out returnSize, out subStatus);
                
                // This status is treated as an empty cache rather than an error, so the method
                // returns normally without checking subStatus.
                if (status == NTSTATUS.SEC_E_KDC_UNABLE_TO_REFER)
                {
                    Log.TraceMsg("No tickets found to purge");
                }
                else
                {
                    if (status != NTSTATUS.STATUS_SUCCESS)
                    {
                        Log.TraceMsg("LsaCallAuthenticationPackage failed, status code = {0}", status);
                        throw new LsaUtilityException("LsaCallAuthenticationPackage failed", status);
                    }
                    // Reached only when status succeeded. A package-level failure is still thrown,
                    // carrying subStatus rather than status.
                    if (subStatus != NTSTATUS.STATUS_SUCCESS)
                    {
                        Log.TraceMsg("LsaCallAuthenticationPackage failed, package code = {0}", subStatus);
                        throw new LsaUtilityException("LsaCallAuthenticationPackage failed", subStatus);
                    }
                    Log.TraceMsg("Kerberos Ticket Purge succeeded.");
                }
            }
            finally
            {
                // A failed deregister is logged, not thrown, so an exception raised inside the try
                // still reaches the caller unchanged.
                NTSTATUS deregisterStatus = Win32API.LsaDeregisterLogonProcess(lsa);
                if (deregisterStatus != NTSTATUS.STATUS_SUCCESS)
                {
                    Log.TraceErr("Failed to close connection to LSA, status = {0}", deregisterStatus);
                }
            }
        }
        #endregion
        #region Access Rights Processs

        /// <summary>
        /// Retrives the rights assigned to a domain contoller account.
        /// </summary>
        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "Obrotro.Cds.CdsUtilities.LsaUtilityException.#ctor(System.String,Obrotro.Cds.CdsUtilities.NTSTATUS)")]
        public static string[] GetAccountRights(SecurityIdentifier account)
        {
            // Starts at Zero and is filled by LsaOpenPolicy; the outer finally closes it only when
            // it is non-zero.
            IntPtr objectHandle = IntPtr.Zero;
            NTSTATUS status = NTSTATUS.STATUS_SUCCESS;

            if (account == null)
            {
                throw new ArgumentNullException("account");
            }

            Log.TraceEntryExit("Entering GetAccountRights for account {0}", account.Value);

            // A null system name opens the policy on the local machine, with PolicyExecute access.
            status = Win32API.LsaOpenPolicy(null, new LSA_OBJECT_ATTRIBUTES(), ACCESS_MASK.PolicyExecute, ref objectHandle);
            if (status != NTSTATUS.STATUS_SUCCESS)
            {
                // This is a bit of an abuse of an exception, but it's very convenient, and we are going to 
                // log the event and rethrow at the top level.
                //
                Log.TraceErr("LsaOpenPolicy failed, status code = " + status);
                // Thrown before the try, so the outer finally never runs for a policy that failed
                // to open.
                throw new LsaUtilityException("LsaOpenPolicy failed", status);
            }

            try
            {
                // The SID is passed to LSA in its binary form, in an array sized exactly to
                // BinaryLength.
                byte[] sid = new byte[account.BinaryLength];
                account.GetBinaryForm(sid, 0);

                IntPtr rightsBuffer = IntPtr.Zero;
                int rightsCount;
                // On success, rightsBuffer holds rightsCount LSA_UNICODE_STRING structs laid out
                // back to back in memory owned by LSA.
                status = Win32API.LsaEnumerateAccountRights(objectHandle, sid, out rightsBuffer, out rightsCount);
                if (status != NTSTATUS.STATUS_SUCCESS)
                {
                    Log.TraceErr("LsaEnumerateAccountRights failed, status code = " + status);
                    throw new LsaUtilityException("LsaEnumerateAccountRights failed", status);
                }

                try
                {
                    // A count of zero gives an empty array and the loop never runs.
                    string[] rights = new string[rightsCount];

                    IntPtr ptr = rightsBuffer;
                    // The pointer steps by the marshaled struct size, so entry i starts at i *
                    // structSize; with a size of 16, the third entry starts at offset 32.
                    int structSize = Marshal.SizeOf(typeof(LSA_UNICODE_STRING));
                    for (int index = 0; index < rightsCount; index++)
                    {
                        LSA_UNICODE_STRING right = (LSA_UNICODE_STRING)Marshal.PtrToStructure(ptr, typeof(LSA_UNICODE_STRING));
                        ptr = new IntPtr(ptr.ToInt64() + structSize);

                        // Every entry is read inside the try, before the inner finally frees the
                        // buffer it points into.
                        rights[index] = right.Value;
                    }

                    return rights;
                }
                finally
                {
                    // Free memory block.
                    if (rightsBuffer != IntPtr.Zero)
                    {
                        // The buffer is freed before the policy handle is closed, because the
                        // inner finally runs before the outer one.
                        NTSTATUS memResult = Win32API.LsaFreeMemory(rightsBuffer);
                        if (memResult != NTSTATUS.STATUS_SUCCESS)
                        {
                            Log.TraceErr("Failed to free rights memory: {0}", memResult);
                        }
                    }
                }
            }
            finally
            {
                // Skipped when the handle was never set, so LsaClose is not called on Zero.
                if (objectHandle != IntPtr.Zero)
                {
                    // Close by calling LsaClose(), or throw an exception
                    // ignoring potential NTSTATUS return of the function    
                    NTSTATUS closeResult = Win32API.LsaClose(objectHandle);
                    if (closeResult != NTSTATUS.STATUS_SUCCESS)
                    {
                        Log.TraceErr("Failed to close connection to LSA: {0}", closeResult);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the accounts with the specified user right.
        /// </summary>
        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "Obrotro.Cds.CdsUtilities.LsaUtilityException.#ctor(System.String,Obrotro.Cds.CdsUtilities.NTSTATUS)")]
        public static SecurityIdentifier[] GetRightAccountList(string right)
        {
            IntPtr objectHandle = IntPtr.Zero;
            NTSTATUS status = NTSTATUS.STATUS_SUCCESS;

            if (right == null)
            {
                throw new ArgumentNullException("right");
            }

            // Mirrors GetAccountRights, but enumerates accounts for one right instead of rights
            // for one account.
            Log.TraceEntryExit("Entering GetRightAccountList for right {0}", right);

            status = Win32API.LsaOpenPolicy(null, new LSA_OBJECT_ATTRIBUTES(), ACCESS_MASK.PolicyExecute, ref objectHandle);
            if (status != NTSTATUS.STATUS_SUCCESS)
            {
                // This is a bit of an abuse of an exception, but it's very convenient, and we are going to 
                // log the event and rethrow at the top level.
                //
                Log.TraceErr("LsaOpenPolicy failed, status code = " + status);
                throw new LsaUtilityException("LsaOpenPolicy failed", status);
            }

            try
            {
                IntPtr accountsBuffer = IntPtr.Zero;
                int accountsCount;
                // The right name is wrapped in an LSA_UNICODE_STRING; on success, accountsBuffer
                // holds accountsCount LSA_ENUMERATION_INFORMATION structs.
                status = Win32API.LsaEnumerateAccountsWithUserRight(objectHandle, new LSA_UNICODE_STRING(right), out accountsBuffer, out accountsCount);
                if (status != NTSTATUS.STATUS_SUCCESS)
                {
                    Log.TraceErr("LsaEnumerateAccountsWithUserRight failed, status code = " + status);
                    throw new LsaUtilityException("LsaEnumerateAccountsWithUserRight failed", status);
                }

                try
                {
                    SecurityIdentifier[] accountsWithRight = new SecurityIdentifier[accountsCount];

                    IntPtr ptr = accountsBuffer;
                    // Uses the same pointer walk as GetAccountRights, stepping by the marshaled
                    // size of LSA_ENUMERATION_INFORMATION.
                    int structSize = Marshal.SizeOf(typeof(LSA_ENUMERATION_INFORMATION));
                    for (int index = 0; index < accountsCount; index++)
                    {
                        LSA_ENUMERATION_INFORMATION account = (LSA_ENUMERATION_INFORMATION)Marshal.PtrToStructure(ptr, typeof(LSA_ENUMERATION_INFORMATION));
                        ptr = new IntPtr(ptr.ToInt64() + structSize);

                        // Each SecurityIdentifier is built from the Sid pointer while the LSA
                        // buffer is still allocated; the finally frees it only after the loop.
                        accountsWithRight[index] = new SecurityIdentifier(account.Sid);
                    }

                    return accountsWithRight;
                }
                finally
                {
                    // Free memory block.
                    if (accountsBuffer != IntPtr.Zero)
                    {
                        // A free failure is logged only, so the already built result or a pending
                        // exception still reaches the caller.
                        NTSTATUS memResult = Win32API.LsaFreeMemory(accountsBuffer);
                        if (memResult != NTSTATUS.STATUS_SUCCESS)
                        {
                            Log.TraceErr("Failed to free accounts memory: {0}", memResult);
                        }
                    }
                }
            }
            finally
            {
                if (objectHandle != IntPtr.Zero)
                {
                    // Close by calling LsaClose(), or throw an exception
                    // ignoring potential NTSTATUS return of the function    
                    NTSTATUS closeResult = Win32API.LsaClose(objectHandle);
                    if (closeResult != NTSTATUS.STATUS_SUCCESS)
                    {
                        Log.TraceErr("Failed to close connection to LSA: {0}", closeResult);
                    }
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Indicates that an attempt to use with the LSA has failed
    /// </summary>
    [SuppressMessage("Microsoft.Usage", "CA2237:MarkISerializableTypesWithSerializable")]
    [SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors")]
    public class LsaUtilityException : Exception
    {
        /// <summary>
        /// The raw NTSTATUS from the failing call: for the purge request this can be either status
        /// or subStatus.
        /// </summary>
        private NTSTATUS failureCode;

        /// <summary>
        /// Instantiates a new instance of the LsaUtilityException class.
        /// </summary>
        /// <param name="message">A message detailing the failure.</param>
        /// <param name="code">The code returned from the LSA indicating the fault.</param>
        internal LsaUtilityException(string message, NTSTATUS code)
            : base(message)
        {
            // The constructor is internal, so only code in this assembly can raise this exception.
            failureCode = code;
        }

        /// <summary>
        /// Gets a string indicating the failure return from the LSA
        /// </summary>
        public string Failure
        {
            get
            {
                // Both placeholders format the same value: {0} gives the enum member name and
                // {0:X} its hexadecimal value. A code with no matching member name shows its
                // decimal number instead, followed by the hexadecimal form.
                return String.Format(CultureInfo.CurrentCulture, "{0} (0x{0:X})", failureCode);
            }
        }
    }
}
