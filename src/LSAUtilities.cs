/*
 * Wraps three Local Security Authority tasks: purging the Kerberos ticket cache, listing the
 * rights held by a SID, and listing the SIDs that hold a right. Each public method opens its own
 * LSA handle and shares no state with the others. Any nonzero NTSTATUS becomes an
 * LsaUtilityException that carries the status. Native buffers and handles are released in nested
 * finally blocks, in reverse order of acquisition, on both the success and the failure paths.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Obrotro.Xaxd.Utils.Windows
{
    public static class LSAUtilities
    {
        public static void PurgeKerberosTicketCacheForCurrentLogOn()
        {
            NativeMethods.NTSTATUS result;

            // initialize an unmanaged hndl to be consumed
            result = NativeMethods.LsaConnectUntrusted(out IntPtr lsaHandle);
            // The check comes before the try block, so a failed connect throws with no handle to
            // deregister.
            if (result != 0)
            {
                throw new LsaUtilityException("LsaConnectUntrusted failed", result);
            }
            try
            {
                // determine the Kerberos authentication package
                NativeMethods.LSA_STRING kerbString = new NativeMethods.LSA_STRING("Kerberos");
                // The package id returned here is needed to route the purge message to the
                // Kerberos package in LsaCallAuthenticationPackage.
                result = NativeMethods.LsaLookupAuthenticationPackage(
                    lsaHandle,
                    kerbString,
                    out ulong authPackage);
                if (result != 0)
                {
                    throw new LsaUtilityException("LsaLookupAuthenticationPackage failed", result);
                }

                // Create the purge cache message
                NativeMethods.KERB_PURGE_TKT_CACHE_REQUEST purgeRequest = new NativeMethods.KERB_PURGE_TKT_CACHE_REQUEST();
                // Only MessageType is set here; every other field of the request keeps its default
                // value.
                purgeRequest.MessageType = NativeMethods.KERB_PROTOCOL_MESSAGE_TYPE.KerbPurgeTicketCacheMessage;

                // This call reports two statuses: result is the status of the call itself, and
                // pkcsStatus is the status returned by the package. Both must be zero, or the
                // method throws.
                result = NativeMethods.LsaCallAuthenticationPackage(
                    lsaHandle,
                    authPackage,
                    purgeRequest,
                   (uint)Marshal.SizeOf(purgeRequest),
                    out IntPtr responsePointer,
                    out ulong responseSize,
                    out NativeMethods.NTSTATUS pkcsStatus);
                if (result != 0)
                {
                    throw new LsaUtilityException("LsaCallAuthenticationPackage failed", result);
                }
                if (pkcsStatus != 0)
                {
                    throw new LsaUtilityException("LsaCallAuthenticationPackage failed", pkcsStatus);
                }
            }
            finally
            {
                // Runs whether the purge succeeds or throws, so the handle from
                // LsaConnectUntrusted is released exactly once.
                NativeMethods.LsaDeregisterLogonProcess(lsaHandle);
            }
        }
        public static string[] GetAccountRights(SecurityIdentifier account)
        {
            // Starts as IntPtr.Zero so the finally block closes only a handle that LsaOpenPolicy
            // actually set.
            IntPtr policyHandle = IntPtr.Zero;

            // Validated before the policy is opened, so a null argument leaks no handle.
            if (account == null)
                throw new ArgumentNullException(nameof(account));

            // set up the connection
            NativeMethods.LSA_OBJECT_ATTRIBUTES attrs = new NativeMethods.LSA_OBJECT_ATTRIBUTES();
            // A null system name and empty attributes open the local policy with PolicyExecute
            // access.
            NativeMethods.NTSTATUS error = NativeMethods.LsaOpenPolicy(
                null,
                attrs,
                NativeMethods.ACCESS_MASK.PolicyExecute,
                ref policyHandle);
            if (error != 0)
            {
                throw new LsaUtilityException("LsaOpenPolicy failed", error);
            }

            try
            {
                // LsaEnumerateAccountRights takes the SID in binary form, so it is copied into a
                // buffer exactly BinaryLength bytes long.
                byte[] sid = new byte[account.BinaryLength];
                account.GetBinaryForm(sid, 0);

                // retrieve the privileges
                error = NativeMethods.LsaEnumerateAccountRights(policyHandle, sid, out IntPtr rightsPtr, out int count);
                if (error != 0)
                {
                    throw new LsaUtilityException("LsaEnumerateAccountRights failed", error);
                }
                // This inner try frees rightsPtr even if the conversion loop throws; the outer
                // finally then closes the policy handle.
                try
                {
                    // convert to an array of privileges
                    var rights = new string[count];
                    IntPtr itemPtr = rightsPtr;
                    // The rights come back as a packed array of LSA_UNICODE_STRING, so each entry
                    // sits one marshaled struct size after the previous one. With count 3, reads
                    // happen at offsets 0, itemSize and 2*itemSize.
                    int itemSize = Marshal.SizeOf(typeof(NativeMethods.LSA_UNICODE_STRING));

                    for (int i = 0; i < count; ++i)
                    {
                        NativeMethods.LSA_UNICODE_STRING lus = (NativeMethods.LSA_UNICODE_STRING)Marshal.PtrToStructure(
                            itemPtr,
                            typeof(NativeMethods.LSA_UNICODE_STRING));
                        // The address is advanced through a 64-bit integer so the pointer
                        // arithmetic does not depend on the process bitness.
                        itemPtr = (IntPtr)(itemPtr.ToInt64() + itemSize);
                        rights[i] = lus.Value;
                    }
                    // When count is 0 the loop is skipped and an empty array is returned.
                    return rights;
                }
                finally
                {
                    // release memory allocated by LsaEnumerateAccountRights
                    if (rightsPtr != IntPtr.Zero)
                    {
                        NativeMethods.LsaFreeMemory(rightsPtr);
                    }
                }
            }
            finally
            {
                // close the connection
                if (policyHandle != IntPtr.Zero)
                {
                    NativeMethods.LsaClose(policyHandle);
                }
            }
        }

        /// <summary>
        /// Follows the same open, enumerate, convert and free pattern as GetAccountRights, but
        /// works in the reverse direction: from a right name to the accounts that hold it.
        /// </summary>
        public static SecurityIdentifier[] GetRightAccountList(string right)
        {
            IntPtr policyHandle = IntPtr.Zero;

            if (right == null)
                throw new ArgumentNullException(nameof(right));

            // set up the connection
            NativeMethods.LSA_OBJECT_ATTRIBUTES attrs = new NativeMethods.LSA_OBJECT_ATTRIBUTES();
            NativeMethods.NTSTATUS error = NativeMethods.LsaOpenPolicy(
                null,
                attrs,
                NativeMethods.ACCESS_MASK.PolicyExecute,
                ref policyHandle);
            if (error != 0)
            {
                throw new LsaUtilityException("LsaOpenPolicy failed", error);
            }

            try
            {
                // retrieve accounts with the specific privilege
                error = NativeMethods.LsaEnumerateAccountsWithUserRight(
                    policyHandle,
                    new NativeMethods.LSA_UNICODE_STRING(right),
                    out IntPtr buffer,
                    out int count);
                if (error != 0)
                {
                    throw new LsaUtilityException("LsaEnumerateAccountsWithUserRight failed", error);
                }
                try
                {
                    // convert SID list to SecurityIdentifier[] 
                    SecurityIdentifier[] accounts = new SecurityIdentifier[count];
                    IntPtr itemPtr = buffer;
                    // The buffer is a packed array of LSA_ENUMERATION_INFORMATION, which is walked
                    // with the same stride technique as in GetAccountRights.
                    int itemSize = Marshal.SizeOf(typeof(NativeMethods.LSA_ENUMERATION_INFORMATION));

                    for (int i = 0; i < count; ++i)
                    {
                        NativeMethods.LSA_ENUMERATION_INFORMATION lei = (NativeMethods.LSA_ENUMERATION_INFORMATION)Marshal.PtrToStructure(
                            itemPtr,
                            typeof(NativeMethods.LSA_ENUMERATION_INFORMATION));
                        itemPtr = (IntPtr)(itemPtr.ToInt64() + itemSize);
                        // Each SecurityIdentifier is built while the buffer is still allocated,
                        // before the finally block frees it with LsaFreeMemory.
                        accounts[i] = new SecurityIdentifier(lei.Sid);
                    }
                    return accounts;
                }
                finally
                {
                    // release memory allocated by LsaEnumerateAccountsWithUserRight
                    if (buffer != IntPtr.Zero)
                    {
                        NativeMethods.LsaFreeMemory(buffer);
                    }
                }
            }
            finally
            {
                // close the connection
                if (policyHandle != IntPtr.Zero)
                {
                    NativeMethods.LsaClose(policyHandle);
                }
            }
        }
    }
    /// <summary>
    /// Raised by every LSA failure in this class, and keeps the NTSTATUS that caused it.
    /// </summary>
    public class LsaUtilityException : Exception
    {
        readonly private NativeMethods.NTSTATUS failureCode;

        internal LsaUtilityException(String message, NativeMethods.NTSTATUS code)
            : base(message)
        {
            this.failureCode = code;
        }

        public string Failure
        {
            // The same status is formatted twice: once in its default form and once as hexadecimal
            // inside the parentheses.
            get { return String.Format(CultureInfo.CurrentCulture, "{0} (0x{0:X})", this.failureCode); }
        }
    }
}
