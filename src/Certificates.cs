/*
 * Finds a certificate by thumbprint in the personal ("My") store of the given location. It opens
 * the store read-only and returns the first match, or null when nothing matches.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace Obrotro.Xaxd.Utils.Windows
{
    public static class Certificates
    {
        public static X509Certificate2? LocateCertificate(string thumbprint, StoreLocation storeLocation = StoreLocation.LocalMachine)
        {
            X509Certificate2? certificate = null;
            // A null or empty thumbprint returns null without opening the store.
            if (string.IsNullOrEmpty(thumbprint))
            {
                return null;
            }
            using (X509Store store = new X509Store(storeLocation))
            {
                store.Open(OpenFlags.ReadOnly);
                foreach (X509Certificate2 enumeratedCertificate in store.Certificates)
                {
                    // The comparison is ordinal and ignores case, so a lowercase hex thumbprint
                    // still finds its entry; the first match wins.
                    if (enumeratedCertificate.Thumbprint.Equals(thumbprint, StringComparison.OrdinalIgnoreCase))
                    {
                        certificate = enumeratedCertificate;
                        break;
                    }
                }
                store.Close();
                return certificate;
            }
        }
    }
}
