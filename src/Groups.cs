/*
 * Checks, creates and deletes local groups through the NetApi calls wrapped by NativeMethods,
 * passing a null server name and querying at info level 1. Create and remove first look the group
 * up and return true early when there is nothing to do, so true means the desired state holds, not
 * that a change was made.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.Xaxd.Utils.Windows
{
    public static class Groups
    {
        public static bool DoesLocalGroupExists(string groupName)
        {
            // Precondition checks
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new NotSupportedException("The OS platform needs to be Windows");
            }

            nint bufferPtr;
            // Any non-zero status, not only group-not-found, is reported as false.
            bool exists = NativeMethods.NetLocalGroupGetInfo(null, groupName, 1, out bufferPtr) == 0;
            NativeMethods.NetApiBufferFree(bufferPtr);
            return exists;
        }

        public static bool CreateLocalGroup(string groupName, string comment)
        {
            // Precondition checks
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new NotSupportedException("The OS platform needs to be Windows");
            }

            // Idempotency check
            nint bufferPtr;
            // An existing group yields true without its comment being updated to the one given.
            if (NativeMethods.NetLocalGroupGetInfo(null, groupName, 1, out bufferPtr) == NativeMethods.NerrSuccess)
            {
                NativeMethods.NetApiBufferFree(bufferPtr);
                return true;
            }

            NativeMethods.LocalgroupInfo1 localgroupInfo1 = new NativeMethods.LocalgroupInfo1()
            {
                lgrpi1_name = groupName,
                lgrpi1_comment = comment
            };

            int parmErr;
            // parmErr, which identifies the bad field on failure, is not examined; only the
            // returned status decides the result.
            return NativeMethods.NetLocalGroupAdd(null, 1, ref localgroupInfo1, out parmErr) == NativeMethods.NerrSuccess;
        }

        public static bool RemoveLocalGroup(string groupName)
        {
            // Precondition checks
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new NotSupportedException("The OS platform needs to be Windows");
            }

            // Idempotency check
            nint bufferPtr;
            // Any lookup failure, not only a missing group, is treated as already removed.
            if (NativeMethods.NetLocalGroupGetInfo(null, groupName, 1, out bufferPtr) != NativeMethods.NerrSuccess)
            {
                return true;
            }

            NativeMethods.NetApiBufferFree(bufferPtr);
            return NativeMethods.NetLocalGroupDel(null, groupName) == NativeMethods.NerrSuccess;
        }
    }
}
