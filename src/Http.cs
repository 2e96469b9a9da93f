/*
 * Manages Windows HTTP Server API URL reservations and SSL certificate bindings. The list-based
 * entry points split a delimited prefix string, make each prefix end in "/", and try the prefixes
 * in order, returning true at the first one that succeeds. The single-prefix methods build an
 * unmanaged URL ACL structure through PopulateUrlAclSet and submit it inside CallHttpApi, which
 * also frees it. BindCertificate and DeleteCertificateBinding wrap a pinned sockaddr from
 * CreateSocketaddressStructure, and for binding a pinned hash from GetHash, in SSL configuration
 * structures, and release those in finally blocks. A set that reports ERROR_ALREADY_EXISTS deletes
 * the existing entry and then sets again.
 */
using System;
using System.Runtime.InteropServices;
using static Obrotro.Xaxd.Utils.Windows.NativeMethods;

namespace Obrotro.Xaxd.Utils.Windows
{
    public static partial class Http
    {
        public static bool ReserveUrl(string urlPrefixes, ServiceRunnerAccount accountType, string accountName)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows) || string.IsNullOrEmpty(urlPrefixes))
            {
                return false;
            }

            string serviceAccount = Services.GetServiceAccount(accountType, accountName);

            // There could be multiple "urlPrefixes" seperated by ';' or ',' and try to bind each one of them. "urlPrefixes"
            // needs to end with '/'
            foreach (string url in urlPrefixes.Split(MultipleUrlDeliminator, StringSplitOptions.RemoveEmptyEntries))
            {
                string urlPrefix = url.EndsWith(UrlEndingDeliminator, StringComparison.Ordinal) ? url : url + UrlEndingDeliminator;
                try
                {
                    ReserveUrl(urlPrefix, serviceAccount);
                    return true;
                }
                catch
                {
                    // Ideally we could just exit the loop with a "break" statement and return false outside of the "for" loop;
                    // that way we don't need to set up this try/catch. However, the code analysis will complain about not
                    // logging the error. This try/catch passes the CA check.
                    continue;
                }
            }

            return false;
        }

        /// <summary>
        /// Unlike the list overload, this throws on any failure. The account name must resolve to a
        /// SID, or PopulateUrlAclSet throws before the HTTP API is initialized.
        /// </summary>
        public static void ReserveUrl(string urlPrefix, string accountName)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new NotSupportedException("The OS platform needs to be Windows");
            }

            int configInformationSize;
            // This unmanaged block is owned here and released inside the lambda once the native
            // calls finish.
            var configInformation = PopulateUrlAclSet(urlPrefix, accountName, out configInformationSize);

            CallHttpApi(() =>
            {
                uint errorCode =
                    HttpSetServiceConfiguration(IntPtr.Zero, HTTP_SERVICE_CONFIG_ID.HttpServiceConfigUrlAclInfo,
                        configInformation, configInformationSize, IntPtr.Zero);

                // Per http://msdn.microsoft.com/en-us/library/windows/desktop/cc307236.aspx, if the config already exists
                // (the return code is ERROR_ALREADY_EXISTS), then we need to delete it first and retry
                if (errorCode == ERROR_ALREADY_EXISTS)
                {
                    // The delete uses the same structure as the set; the set is retried only when
                    // the delete succeeds, otherwise the delete's error is the one thrown.
                    errorCode =
                        HttpDeleteServiceConfiguration(IntPtr.Zero, HTTP_SERVICE_CONFIG_ID.HttpServiceConfigUrlAclInfo,
                            configInformation, configInformationSize, IntPtr.Zero);
                    if (errorCode == NO_ERROR)
                    {
                        errorCode = HttpSetServiceConfiguration(IntPtr.Zero,
                            HTTP_SERVICE_CONFIG_ID.HttpServiceConfigUrlAclInfo, configInformation,
                            configInformationSize, IntPtr.Zero);
                    }
                }

                // Releases the strings that StructureToPtr marshaled and then the block itself,
                // before any throw, so a failing call does not leave them allocated.
                Marshal.DestroyStructure<HTTP_SERVICE_CONFIG_URLACL_SET>(configInformation);
                Marshal.FreeCoTaskMem(configInformation);

                if (errorCode != NO_ERROR)
                {
                    ThrowWin32ExceptionIfError(errorCode);
                }
            });
        }

        /// <summary>
        /// Mirrors the list form of ReserveUrl: true after the first prefix whose reservation is
        /// deleted, false on non-Windows, empty input, or when every prefix fails.
        /// </summary>
        public static bool RemoveUrlReservation(string urlPrefixes, ServiceRunnerAccount accountType, string accountName)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows) || string.IsNullOrEmpty(urlPrefixes))
            {
                return false;
            }

            string serviceAccount = Services.GetServiceAccount(accountType, accountName);

            foreach (string url in urlPrefixes.Split(MultipleUrlDeliminator, StringSplitOptions.RemoveEmptyEntries))
            {
                string urlPrefix = url.EndsWith(UrlEndingDeliminator, StringComparison.Ordinal) ? url : url + UrlEndingDeliminator;
                try
                {
                    FreeUrl(urlPrefix, serviceAccount);
                    return true;
                }
                catch
                {
                    // Ideally we could just exit the loop with a "break" statement and return false outside of the "for" loop;
                    // that way we don't need to set up this try/catch. However, the code analysis will complain about not
                    // logging the error. This try/catch passes the CA check.
                    continue;
                }
            }

            return false;
        }

        /// <summary>
        /// Deletes the reservation for one prefix, building the same structure as ReserveUrl, so
        /// the account name must still resolve to a SID.
        /// </summary>
        public static void FreeUrl(string urlPrefix, string accountName)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new NotSupportedException("The OS platform needs to be Windows");
            }

            int configInformationSize;
            var configInformation = PopulateUrlAclSet(urlPrefix, accountName, out configInformationSize);

            CallHttpApi(() =>
            {
                uint errorCode = HttpDeleteServiceConfiguration(IntPtr.Zero,
                    HTTP_SERVICE_CONFIG_ID.HttpServiceConfigUrlAclInfo, configInformation, configInformationSize,
                    IntPtr.Zero);
                Marshal.DestroyStructure<HTTP_SERVICE_CONFIG_URLACL_SET>(configInformation);
                Marshal.FreeCoTaskMem(configInformation);

                if (errorCode != NO_ERROR)
                {
                    ThrowWin32ExceptionIfError(errorCode);
                }
            });
        }

        #region [ Bind Url ]

        public static void BindCertificate(CertificateBinding binding)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new NotSupportedException("The OS platform needs to be Windows");
            }

            CallHttpApi(() =>
            {
                // Set up HTTP_SERVICE_CONFIG_SSL_KEY pKeyDesc 
                GCHandle soaddr;
                IntPtr soaddrIntPtr;
                // The sockaddr bytes are pinned so the pointer stored in the key stays valid
                // through the native calls; they are freed in the finally below.
                soaddr = CreateSocketaddressStructure(binding.IpPort);
                soaddrIntPtr = soaddr.AddrOfPinnedObject();

                var pKeyDesc = new HTTP_SERVICE_CONFIG_SSL_KEY(soaddrIntPtr);

                // Set up the first member of HTTP_SERVICE_CONFIG_SSL_SET pParamDesc
                var hash = GetHash(binding.Thumbprint);
                // Pinned because pSslHash holds the raw address of this array, which must not move
                // before the native call.
                GCHandle handle = GCHandle.Alloc(hash, GCHandleType.Pinned);
                var options = binding.Options;

                var pParamDesc = new HTTP_SERVICE_CONFIG_SSL_PARAM
                {
                    // Set up the second member of HTTP_SERVICE_CONFIG_SSL_SET pParamDesc
                    AppId = binding.AppId,

                    // the values are a bitwize combination of the values in enum CertCheckModes and their combination
                    DefaultCertCheckMode = (CertCheckModes)(uint)(
                        (options.DoNotVerifyCertificateRevocation ? (uint)CertCheckModes.NoRevocationChecks : 0) |
                        (options.VerifyRevocationWithCachedCertificateOnly
                            ? (uint)CertCheckModes.CheckCacheOnly
                            : 0) |
                        (options.EnableRevocationFreshnessTime ? (uint)CertCheckModes.CacheEndOnly : 0) |
                        (options.NoUsageCheck ? 65536 : 0)),

                    // the values are a bitwize combination of enum HTTP_SERVICE_CONFIG_SSL_FLAG
                    DefaultFlags = 
                        (options.NegotiateCertificate ? HTTP_SERVICE_CONFIG_SSL_FLAG.HTTP_SERVICE_CONFIG_SSL_FLAG_NEGOTIATE_CLIENT_CERT : 0) |
                        (options.UseDsMappers ? HTTP_SERVICE_CONFIG_SSL_FLAG.HTTP_SERVICE_CONFIG_SSL_FLAG_USE_DS_MAPPER : 0) |
                        (options.DoNotPassRequestsToRawFilters ? HTTP_SERVICE_CONFIG_SSL_FLAG.HTTP_SERVICE_CONFIG_SSL_FLAG_NO_RAW_FILTER : 0),
                    // Convert the time span to seconds
                    DefaultRevocationFreshnessTime = (int)options.RevocationFreshnessTime.TotalSeconds,
                    // Convert the time span to milliseconds
                    DefaultRevocationUrlRetrievalTimeout = (int)options.RevocationUrlRetrievalTimeout.TotalMilliseconds,

                    pSslCertStoreName = binding.StoreName,
                    pSslHash = handle.AddrOfPinnedObject(),
                    SslHashLength = hash.Length,
                    pDefaultSslCtlIdentifier = options.SslCtlIdentifier,
                    pDefaultSslCtlStoreName = options.SslCtlStoreName
                };


                HTTP_SERVICE_CONFIG_SSL_SET httpServiceConfigSslSet = new HTTP_SERVICE_CONFIG_SSL_SET
                {
                    ParamDesc = pParamDesc,
                    KeyDesc = pKeyDesc
                };

                // Fresh memory, so StructureToPtr is called with false and nothing is released
                // first.
                IntPtr httpServiceConfigSslSetPtr =
                    Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(HTTP_SERVICE_CONFIG_SSL_SET)));
                Marshal.StructureToPtr(httpServiceConfigSslSet, httpServiceConfigSslSetPtr, false);

                try
                {
                    uint errorCode = HttpSetServiceConfiguration(IntPtr.Zero,
                        HTTP_SERVICE_CONFIG_ID.HttpServiceConfigSSLCertInfo, httpServiceConfigSslSetPtr,
                        Marshal.SizeOf(httpServiceConfigSslSet), IntPtr.Zero);

                    // On the delete-and-retry path, the delete and the second set each throw on
                    // their own failure.
                    if (errorCode == ERROR_ALREADY_EXISTS) // if the entry already exists (like Error code 183), delete the existing one, and retry
                    {
                        // 183 (0xB7): Cannot create a file when that file already exists.
                        errorCode = HttpDeleteServiceConfiguration(IntPtr.Zero,
                            HTTP_SERVICE_CONFIG_ID.HttpServiceConfigSSLCertInfo, httpServiceConfigSslSetPtr,
                            Marshal.SizeOf(httpServiceConfigSslSet), IntPtr.Zero);
                        ThrowWin32ExceptionIfError(errorCode);

                        errorCode = HttpSetServiceConfiguration(IntPtr.Zero,
                            HTTP_SERVICE_CONFIG_ID.HttpServiceConfigSSLCertInfo, httpServiceConfigSslSetPtr,
                            Marshal.SizeOf(httpServiceConfigSslSet), IntPtr.Zero);
                        ThrowWin32ExceptionIfError(errorCode);
                    }
                    else
                    {
                        ThrowWin32ExceptionIfError(errorCode);
                    }
                }
                finally
                {
                    // Runs whether the native calls succeed or throw; the IsAllocated checks keep
                    // a handle from being freed twice.
                    Marshal.FreeCoTaskMem(httpServiceConfigSslSetPtr);

                    if (handle.IsAllocated)
                    {
                        handle.Free();
                    }

                    if (soaddr.IsAllocated)
                    {
                        soaddr.Free();
                    }
                }
            });
        }

        /// <summary>
        /// Endpoints are processed in order inside one session; the first failing delete throws and
        /// stops the loop, and deletions already made stay in effect. An empty array only
        /// initializes and terminates.
        /// </summary>
        public static void DeleteCertificateBinding(System.Net.IPEndPoint[] endPoints)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new NotSupportedException("The OS platform needs to be Windows");
            }

            CallHttpApi(() =>
            {
                foreach (var ep in endPoints)
                {
                    GCHandle soaddr = CreateSocketaddressStructure(ep);
                    var soaddrIntPtr = soaddr.AddrOfPinnedObject();

                    // Set up HTTP_SERVICE_CONFIG_SSL_KEY pKeyDesc
                    var pKeyDesc = new HTTP_SERVICE_CONFIG_SSL_KEY(soaddrIntPtr);

                    // Deleting a binding needs only the key, so ParamDesc stays at its default.
                    HTTP_SERVICE_CONFIG_SSL_SET httpServiceConfigSslSet = new HTTP_SERVICE_CONFIG_SSL_SET
                    {
                        KeyDesc = pKeyDesc
                    };

                    IntPtr httpServiceConfigSslSetPtr =
                        Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(HTTP_SERVICE_CONFIG_SSL_SET)));
                    Marshal.StructureToPtr(httpServiceConfigSslSet, httpServiceConfigSslSetPtr, false);

                    try
                    {
                        uint errorCode = HttpDeleteServiceConfiguration(IntPtr.Zero,
                            HTTP_SERVICE_CONFIG_ID.HttpServiceConfigSSLCertInfo, httpServiceConfigSslSetPtr,
                            Marshal.SizeOf(httpServiceConfigSslSet), IntPtr.Zero);
                        ThrowWin32ExceptionIfError(errorCode);
                    }
                    finally
                    {
                        Marshal.FreeCoTaskMem(httpServiceConfigSslSetPtr);

                        if (soaddr.IsAllocated)
                        {
                            soaddr.Free();
                        }
                    }
                }
            });
        }
        #endregion

        #region [ Helpers ]
        /// <summary>
        /// Resolves the account to a SID and grants it generic execute through an allow entry, so
        /// SID S-1-5-18 yields "D:(A;;GX;;;S-1-5-18)". Returns memory the caller owns and must
        /// release with DestroyStructure and then FreeCoTaskMem. The out parameter gives the
        /// marshaled size the native calls expect.
        /// </summary>
        private static IntPtr PopulateUrlAclSet(string urlPrefix, string accountName, out int configInformationSize)
        {
            // Translate account into SID
            // https://msdn.microsoft.com/en-us/library/windows/desktop/cc307236.aspx
            string sid = new
                System.Security.Principal.NTAccount(accountName).Translate(typeof(
                    System.Security.Principal.SecurityIdentifier)).ToString();

            // SDDL format                                
            //      Type;          Flags;         Rights;                        ObjectGUID;   InheritObject,                   AccountSid
            //    (A;            ;              GX;            ;              ;             <account SID>)

            string sddlForm = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "D:(A;;GX;;;{0})", sid);

            // create and populate HTTP_SERVICE_CONFIG_URLACL_SET structure
            HTTP_SERVICE_CONFIG_URLACL_KEY pConfigKey =
                new HTTP_SERVICE_CONFIG_URLACL_KEY()
                {
                    UrlPrefix = urlPrefix
                };

            HTTP_SERVICE_CONFIG_URLACL_PARAM ConfigParam =
                new HTTP_SERVICE_CONFIG_URLACL_PARAM()
                {
                    Sddl = sddlForm
                };

            HTTP_SERVICE_CONFIG_URLACL_SET ConfigUrlAclSet =
                new HTTP_SERVICE_CONFIG_URLACL_SET
                {
                    Key = pConfigKey,
                    Param = ConfigParam
                };

            IntPtr pConfigInformation =
                System.Runtime.InteropServices.Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(HTTP_SERVICE_CONFIG_URLACL_SET)));
            Marshal.StructureToPtr(ConfigUrlAclSet, pConfigInformation, false);
            configInformationSize = Marshal.SizeOf(ConfigUrlAclSet);

            return pConfigInformation;
        }

        /// <summary>
        /// Reads the thumbprint as pairs of hex digits, so "0A1B" becomes { 0x0A, 0x1B }. An odd
        /// length makes the last Substring throw, and a non-hex character makes Convert.ToByte
        /// throw a FormatException.
        /// </summary>
        private static byte[] GetHash(string thumbprint)
        {
            int len = thumbprint.Length;

            byte[] hexRepresentation = new byte[len / 2];
            for (int i = 0; i < len; i += 2)
            {
                hexRepresentation[i / 2] = Convert.ToByte(thumbprint.Substring(i, 2), 16);
            }

            return hexRepresentation;
        }

        /// <summary>
        /// Serializes the endpoint to sockaddr bytes and copies them into a pinned array; the
        /// caller owns the returned handle and must Free it.
        /// </summary>
        private static GCHandle CreateSocketaddressStructure(System.Net.IPEndPoint ipEndPoint)
        {

            // http://msdn.microsoft.com/en-us/library/windows/desktop/cc307236(v=vs.85).aspx
            // Use the IPEndPoint.Serialize method to create a sockaddr - on Win32 this buffer is 28 bytes long, but there may be differences on other operating systems
            System.Net.SocketAddress soaddr = ipEndPoint.Serialize();

            // Copy System.Net.SocketAddress to native buffer
            byte[] rawsoaddr = new byte[soaddr.Size];
            GCHandle gch = GCHandle.Alloc(rawsoaddr, GCHandleType.Pinned);

            for (int i = 0; i < soaddr.Size; ++i)
                rawsoaddr[i] = soaddr[i];

            return gch;
        }
        #endregion
    }
}
