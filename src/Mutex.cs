/*
 * Opens a named system mutex, or creates it with an access list that grants the requested rights
 * to both Everyone and Network Service. Each attempt tries to open an existing mutex before
 * creating one. A failed create sends the loop back to try opening again.
 */
namespace Obrotro.Xaxd.Utils.Windows
{
    using System;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Threading;

    public static class Mutex
    {
        public static System.Threading.Mutex OpenOrCreate(string mutexName, MutexRights mutexRights = MutexRights.Modify | MutexRights.Synchronize, int maxRetries = 100)
        {
            MutexSecurity mSec = null;

            // The post-decrement gives exactly maxRetries attempts, so the default of 100 allows
            // 100 passes. Zero or a negative value skips the loop and returns null.
            while (maxRetries-- > 0)
            {
                if (MutexAcl.TryOpenExisting(mutexName, mutexRights, out System.Threading.Mutex existingMutex))
                {
                    return existingMutex;
                }

                // The security descriptor is built only on the first pass that reaches creation,
                // and later retries reuse it.
                if (mSec == null)
                {
                    // The mutex is shared by either a normal user/admin or the Network service user, so
                    // we want to grant both everyone and the network service user the required access.
                    IdentityReference everyoneIdentity = new SecurityIdentifier(WellKnownSidType.WorldSid, null).Translate(typeof(NTAccount));
                    IdentityReference networkIdentity = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null).Translate(typeof(NTAccount));
                    mSec = new MutexSecurity();
                    mSec.AddAccessRule(new MutexAccessRule(everyoneIdentity, mutexRights, AccessControlType.Allow));
                    mSec.AddAccessRule(new MutexAccessRule(networkIdentity, mutexRights, AccessControlType.Allow));
                }

                try
                {
                    // The new mutex is not owned by the caller. Either caught exception drops this
                    // attempt, and the loop tries opening again.
                    return MutexAcl.Create(false, mutexName, out _, mSec);
                }
                catch (WaitHandleCannotBeOpenedException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            // Null means every attempt failed both to open and to create the mutex.
            return null;
        }
    }
}
