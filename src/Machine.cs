namespace Obrotro.Xaxd.Utils.Windows
{
    using System;
    using System.ComponentModel;
    using System.Globalization;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using DirectoryServices = System.DirectoryServices;
    using ActiveDirectory = System.DirectoryServices.ActiveDirectory;

    public static class Machine
    {
        private const string SidProperty = "objectSid";
        private const string LdapPrefix = "LDAP://";
        private const int ErrorInsufficientBuffer = 122;

        /// <summary>
        /// Returns the name of the current machine's account object using the specified name format.
        /// </summary>
        /// <param name="format">The format of the account object's name</param>
        /// <returns>
        /// The DNS name of the domain controller should be resolved at the call site if the object
        /// name is to be used to find or open the corresponding object in Active Directory.
        /// </returns>
        public static string GetObjectName(NativeMethods.ExtendedNameFormat format)
        {
            // First call to query for required size
            int bufSize = 0;
            IntPtr buf = IntPtr.Zero;
            try
            {
                // Passing a null buffer with size zero makes the call fail and write the required
                // length into bufSize.
                if (!NativeMethods.GetComputerObjectNameW(format, buf, ref bufSize))
                {
                    Win32Exception e = new Win32Exception(Marshal.GetLastWin32Error());
                    // Only a too-small buffer is expected from the sizing call; any other error
                    // means the name cannot be read at all.
                    if (e.NativeErrorCode != ErrorInsufficientBuffer)
                    {
                        return null;
                    }
                }

                // Second call to get the data
                buf = Marshal.AllocHGlobal(bufSize * 2);
                if (NativeMethods.GetComputerObjectNameW(format, buf, ref bufSize))
                {
                    return Marshal.PtrToStringUni(buf);
                }
                else
                {
                    return null;
                }
            }
            catch
            {
                return null;
            }
            finally
            {
                // buf stays zero when the sizing call fails early, so only an allocated buffer is
                // freed.
                if (buf != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(buf);
                }
            }
        }

        /// <summary>
        /// Finds the computer's Security Identifier (SID) in Active Directory.
        /// </summary>
        /// <returns>
        /// Returns the computer's Security Identifier (SID). If the computer's SID cannot be found, returns null.
        /// </returns>
        public static SecurityIdentifier ComputerSid()
        {
            SecurityIdentifier sid = null;

            string machineName = Environment.MachineName;

            // Throws when the machine is not joined to a domain or no domain controller can be
            // reached; only a missing account yields null.
            using (var domain = ActiveDirectory.Domain.GetComputerDomain())
            using (var domainEntry = domain.GetDirectoryEntry())
            using (var searcher = new DirectoryServices.DirectorySearcher(domainEntry))
            {
                searcher.PropertiesToLoad.Clear();
                searcher.PropertiesToLoad.Add(SidProperty);
                // Computer accounts store their sAMAccountName with a trailing dollar sign, so the
                // machine name needs it appended to match.
                searcher.Filter = string.Format(
                    CultureInfo.InvariantCulture,
                    "(&(objectclass=computer)(objectcategory=computer)(samAccountName={0}$))",
                    machineName);

                var result = searcher.FindOne();

                if (result != null)
                {
                    // objectSid holds the binary SID form; offset 0 reads it from the start of the
                    // array.
                    var objectSid = (byte[])result.Properties[SidProperty][0];
                    sid = new SecurityIdentifier(objectSid, 0);
                }
            }

            return sid;
        }

        /// <summary>
        /// Finds an object's Security Identifier (SID) in Active Directory.
        /// </summary>
        /// <param name="objectDN">The distinguished name of the object in Active Directory.</param>
        /// <returns>
        /// Returns the object's Security Identifier (SID). If the object's SID cannot be found,
        /// returns null.
        /// </returns>
        public static SecurityIdentifier FindObjectSid(string objectDN)
        {
            if (objectDN == null)
            {
                throw new ArgumentNullException(nameof(objectDN));
            }

            SecurityIdentifier sid = null;

            using (var objectEntry = BindToObject(objectDN))
            {
                if (objectEntry != null)
                {
                    // Loading just objectSid keeps the bind cheap; a missing value would make the
                    // cast yield null and the constructor throw.
                    objectEntry.RefreshCache(new[] { SidProperty });

                    var objectSid = (byte[])objectEntry.Properties[SidProperty].Value;
                    sid = new SecurityIdentifier(objectSid, 0);
                }
            }

            return sid;
        }

        /// <summary>
        /// Tries each binding path in turn and returns the first entry whose RefreshCache succeeds,
        /// or null when all fail.
        /// </summary>
        private static DirectoryServices.DirectoryEntry BindToObject(string objectDN)
        {
            DirectoryServices.DirectoryEntry entry = null;
            // A slash inside a distinguished name would be read as an ADsPath separator, so it is
            // escaped once for every binding path.
            string escapedDN = objectDN.Replace("/", "\\/");

            // Try direct binding first.
            try
            {
                entry = new DirectoryServices.DirectoryEntry(LdapPrefix + escapedDN);
                // Constructing a DirectoryEntry does not contact the directory; RefreshCache
                // forces the bind so failures surface here.
                entry.RefreshCache();
            }
            catch (Exception)
            {
                entry?.Dispose();
                entry = null;
            }

            // Try binding to PDC next.
            if (entry == null)
            {
                try
                {
                    // Binding by the PDC's address avoids depending on DNS resolution of the
                    // domain name.
                    string pdc = ActiveDirectory.Domain.GetComputerDomain().PdcRoleOwner.IPAddress;
                    entry = new DirectoryServices.DirectoryEntry(string.Format(
                        CultureInfo.InvariantCulture,
                        "{0}{1}/{2}",
                        LdapPrefix,
                        pdc,
                        escapedDN));
                    entry.RefreshCache();
                }
                catch (Exception)
                {
                    entry?.Dispose();
                    entry = null;
                }
            }

            // Try binding through your computer's own domain next.
            if (entry == null)
            {
                try
                {
                    string domainName = ActiveDirectory.Domain.GetComputerDomain().Name;
                    entry = new DirectoryServices.DirectoryEntry(string.Format(
                        CultureInfo.InvariantCulture,
                        "{0}{1}/{2}",
                        LdapPrefix,
                        domainName,
                        escapedDN));
                    entry.RefreshCache();
                }
                catch (Exception)
                {
                    entry?.Dispose();
                    entry = null;
                }
            }

            // Try binding through a domain controller.
            if (entry == null)
            {
                try
                {
                    // Lets the locator pick any reachable domain controller as the last attempt.
                    ActiveDirectory.DomainController dc = ActiveDirectory.Domain.GetComputerDomain().FindDomainController();
                    entry = new DirectoryServices.DirectoryEntry(string.Format(
                        CultureInfo.InvariantCulture,
                        "{0}{1}/{2}",
                        LdapPrefix,
                        dc.Name,
                        escapedDN));
                    entry.RefreshCache();
                }
                catch (Exception)
                {
                    entry?.Dispose();
                    entry = null;
                }
            }

            return entry;
        }
    }
}
