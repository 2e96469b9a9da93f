/*
 * Holds the settings and endpoint data that certificate binding consumes, plus the plumbing shared
 * by the HTTP Server API calls. That plumbing is the prefix-splitting delimiters, the two Win32
 * result codes the callers compare against, and a wrapper that runs each configuration call
 * between HttpInitialize and HttpTerminate. ThrowWin32ExceptionIfError turns any nonzero native
 * result into a Win32Exception, so callers see failures as exceptions rather than codes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace Obrotro.Xaxd.Utils.Windows
{
    [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "For native API")]
    public static partial class Http
    {
        #region [ Bind Url ]

        /// <summary>
        /// Each flag adds one bit to the certificate check mode or SSL flags built in
        /// BindCertificate; a fresh instance is all false and zero, so it adds no bits and sends
        /// zero times.
        /// </summary>
        public sealed class BindingOptions
        {
            /// <summary>
            /// Sent as whole seconds with the fraction dropped, so 90.7 seconds becomes 90.
            /// </summary>
            public TimeSpan RevocationFreshnessTime { get; set; }
            /// <summary>
            /// Sent as whole milliseconds, so 1.5 seconds becomes 1500.
            /// </summary>
            public TimeSpan RevocationUrlRetrievalTimeout { get; set; }
            public string SslCtlIdentifier { get; set; }
            public string SslCtlStoreName { get; set; }

            public bool UseDsMappers { get; set; }
            public bool NegotiateCertificate { get; set; }
            public bool DoNotPassRequestsToRawFilters { get; set; }
            public bool DoNotVerifyCertificateRevocation { get; set; }
            public bool VerifyRevocationWithCachedCertificateOnly { get; set; }
            public bool EnableRevocationFreshnessTime { get; set; }
            public bool NoUsageCheck { get; set; }
        }

        public sealed class CertificateBinding
        {
            /// <summary>
            /// Passes the enum's name as the store name, so StoreName.My becomes "My".
            /// </summary>
            public CertificateBinding(string certificateThumbprint, System.Security.Cryptography.X509Certificates.StoreName certificateStoreName, System.Net.IPEndPoint ipPort, Guid appId, BindingOptions options = null) 
                : this(certificateThumbprint, certificateStoreName.ToString(), ipPort, appId, options)
            {
            }

            /// <summary>
            /// Thumbprint and endpoint are required; a null store name falls back to "MY" and null
            /// options to a default instance, so Options is never null when BindCertificate reads
            /// it.
            /// </summary>
            public CertificateBinding(string certificateThumbprint, string certificateStoreName, System.Net.IPEndPoint ipPort, Guid appId, BindingOptions options = null)
            {
                this.Thumbprint = certificateThumbprint ?? throw new ArgumentNullException(nameof(certificateThumbprint));
                this.StoreName = certificateStoreName ?? "MY";
                this.IpPort = ipPort ?? throw new ArgumentNullException(nameof(ipPort));
                this.AppId = appId;
                this.Options = options ?? new BindingOptions();
            }

            public string Thumbprint { get; }
            public string StoreName { get; }
            public System.Net.IPEndPoint IpPort { get; }
            public Guid AppId { get; }
            public BindingOptions Options { get; }
        }

        private static readonly char[] MultipleUrlDeliminator = { ';', ',' };
        /// <summary>
        /// Appended to any candidate prefix that does not already end with it.
        /// </summary>
        private static readonly string UrlEndingDeliminator = "/";

        /// <summary>
        /// Native success code; every other value is thrown as a Win32Exception.
        /// </summary>
        private const uint NO_ERROR = 0;
        private const uint ERROR_ALREADY_EXISTS = 183;

        /// <summary>
        /// Runs a configuration call between HttpInitialize and HttpTerminate; HttpTerminate also
        /// runs when the action throws, and a failed HttpInitialize throws before the action.
        /// </summary>
        private static void CallHttpApi(Action body)
        {
            // Version 1.0 is the version passed for every initialization here.
            var version = new NativeMethods.HTTPAPI_VERSION { HttpApiMajorVersion = 1, HttpApiMinorVersion = 0 };
            ThrowWin32ExceptionIfError(NativeMethods.HttpInitialize(version, NativeMethods.HTTP_INITIALIZE_CONFIG, IntPtr.Zero));
            try
            {
                body();
            }
            finally
            {
                // Runs in finally so the configuration session is closed even when the body
                // throws; its result code is ignored.
                NativeMethods.HttpTerminate(NativeMethods.HTTP_INITIALIZE_CONFIG, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Win32Exception fills in the system message for the code, so callers get readable text
        /// for values such as 183.
        /// </summary>
        private static void ThrowWin32ExceptionIfError(uint errorCode)
        {
            if (errorCode != NO_ERROR)
            {
                throw new Win32Exception((int)errorCode);
            }
        }

        #endregion
    }
}
