/*
 * Opens a named event, or creates it with an ACL that grants the requested rights to Everyone and
 * Network Service. It retries the open-then-create pair up to maxRetries times. A created event is
 * auto-reset and starts unsignaled. Null comes back when every attempt fails, or at once when
 * maxRetries is zero or less.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace Obrotro.Xaxd.Utils.Windows {
    public static class Event {
        public static EventWaitHandle? OpenOrCreate(string eventName, EventWaitHandleRights eventWaitHandleRights = EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, int maxRetries = 100) {
            EventWaitHandleSecurity? eventWaitHandleSecurity = null;
            for (; maxRetries > 0; maxRetries--) {
                if (EventWaitHandleAcl.TryOpenExisting(eventName, eventWaitHandleRights, out EventWaitHandle? existingEventWaitHandle)) {
                    return existingEventWaitHandle;
                }

                // The security descriptor is built lazily on the first failed open and reused on
                // every later attempt.
                if (eventWaitHandleSecurity == null) {
                    // Everyone
                    IdentityReference identityWorld = (new SecurityIdentifier(WellKnownSidType.WorldSid, null)).Translate(typeof(NTAccount));
                    IdentityReference identityNetworkService = (new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null)).Translate(typeof(NTAccount));
                    eventWaitHandleSecurity = new EventWaitHandleSecurity();
                    eventWaitHandleSecurity.AddAccessRule(new EventWaitHandleAccessRule(identityWorld, eventWaitHandleRights, AccessControlType.Allow));
                    eventWaitHandleSecurity.AddAccessRule(new EventWaitHandleAccessRule(identityNetworkService, eventWaitHandleRights, AccessControlType.Allow));
                }

                try {
                    return EventWaitHandleAcl.Create(false, EventResetMode.AutoReset, eventName, out bool _, eventWaitHandleSecurity);
                }
                catch (WaitHandleCannotBeOpenedException) {
                    // A create that fails with one of these two exceptions sends the loop back to
                    // opening; any other exception leaves the method.
                    continue;
                }
                catch (UnauthorizedAccessException) {
                    continue;
                }
            }
            return null;
        }
    }
}
