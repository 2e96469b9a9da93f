using System;
using System.Diagnostics.CodeAnalysis;

namespace Obrotro.Xaxd.Utils.Windows
{
    [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "For native API")]
    public static partial class Http
    {
        #region [ Bind Url ]

        /// <summary>
        /// Options for a certificate binding. The flags are combined into the native check mode and
        /// SSL flags. The two time spans are cut to whole seconds and whole milliseconds.
        /// </summary>
        public sealed class BindingOptions
        {
            public TimeSpan RevocationFreshnessTime { get; set; }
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
            public CertificateBinding(string certificateThumbprint, System.Security.Cryptography.X509Certificates.StoreName certificateStoreName, System.Net.IPEndPoint ipPort, Guid appId, BindingOptions options = null) 
                : this(certificateThumbprint, certificateStoreName.ToString(), ipPort, appId, options)
            {
            }

            /// <summary>
            /// Thumbprint and endpoint are required. A null store name falls back to "MY". Null
            /// options become defaults with every flag off and both time spans zero.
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
        private static readonly string UrlEndingDeliminator = "/";

        /// <summary>
        /// Win32 codes compared against the HTTP Server API return values.
        /// </summary>
        private const uint NO_ERROR = 0;
        private const uint ERROR_ALREADY_EXISTS = 183;

        #endregion
    }
}
