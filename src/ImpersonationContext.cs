using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;

namespace Obrotro.Xaxd.Utils.Windows
{
    /// <summary>
    /// Represents a logged in user whose context can be impersonated.
    /// </summary>
    public sealed class ImpersonationContext : IDisposable
    {
        private readonly IntPtr userToken; // unmanaged IntPtr, must delete
        private bool disposed;

        /// <summary>
        /// Retrieves the <see cref="WindowsIdentity"/> of the logged in user tied to the current context.
        /// </summary>
        public WindowsIdentity Identity { get; private set; }  //We own this object except the ref held by Identity

        /// <summary>
        /// Performs an operation as a user whose identity is specified by domain, user name and password. 
        /// </summary>
        /// <param name="domain"></param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <param name="operation"></param>
        public static void PerformImpersonatedOperation(string domain, string userName, SecureString password, Action operation)
        {
            // allocate the context once we're ready to impersonate the user.
            using (ImpersonationContext context = new ImpersonationContext(domain, userName, password))
            {
                // RunImpersonated switches back to the caller's identity when the operation
                // returns or throws, so the using block disposes the token and identity only after
                // that switch.
                WindowsIdentity.RunImpersonated(context.Identity.AccessToken, operation);
            }
        }

        /// <summary>
        /// Disposes the object and removes any temporary C level resources used by the impersonation context.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Finalizer.
        /// </summary>
        ~ImpersonationContext()
        {
            Dispose(false);
        }


        private static void TryClearMemory(IntPtr unmanagedMemoryPointer)
        {
            if (unmanagedMemoryPointer != IntPtr.Zero)
            {
                try
                {
                    Marshal.ZeroFreeGlobalAllocUnicode(unmanagedMemoryPointer);
                }
                catch { }
            }
        }

        private static void TryCloseHandle(IntPtr handle)
        {
            if (handle != IntPtr.Zero)
            {
                try
                {
                    NativeMethods.CloseHandle(handle);
                }
                catch { }
            }
        }

        private void Dispose(bool disposing)
        {
            // Only an explicit Dispose call releases anything, and a second call does nothing once
            // disposed is set.
            if (!this.disposed && disposing)
            {
                this.ClearResources();
                this.disposed = true;
            }
        }

        private void ClearResources()
        {
            // The raw token and Identity are released as separate steps, and each is skipped if it
            // was never created (zero handle or null).
            TryCloseHandle(this.userToken);
            if (this.Identity != null)
            {
                this.Identity.Dispose();
                this.Identity = null;
            }
        }

        private ImpersonationContext(string domain, string userName, SecureString password)
        {
            IntPtr passwordPointer = IntPtr.Zero;
            try
            {
                // The plain-text password exists in unmanaged memory only until the finally block
                // below zeroes and frees it, whether logon succeeds or fails.
                passwordPointer = Marshal.SecureStringToGlobalAllocUnicode(password);

                this.userToken = IntPtr.Zero;
                // On failure userToken stays zero, so the cleanup in the catch block has no handle
                // to close.
                if (!NativeMethods.LogonUser(userName, domain, passwordPointer, (int)LogonType.LOGON32_LOGON_INTERACTIVE, (int)LogonProvider.LOGON32_PROVIDER_DEFAULT, ref this.userToken))
                {
                    // Read the error code straight after LogonUser, before any other call can
                    // overwrite it.
                    int win32Error = Marshal.GetLastWin32Error();
                    throw new InvalidOperationException("Windows user logon failed, Win32 Error Code: " + win32Error.ToString(CultureInfo.InvariantCulture));
                }

                this.Identity = new WindowsIdentity(this.userToken);
            }
            catch
            {
                // A constructor that throws hands the caller no instance to dispose, so the token
                // and identity are released here before rethrowing.
                this.ClearResources();
                throw;
            }
            finally
            {
                TryClearMemory(passwordPointer);
            }
        }

    }
}
