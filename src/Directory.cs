/*
 * Reads and edits a directory's access control list for a named account. Every public method
 * throws NotSupportedException off Windows before its try block, then swallows any other exception
 * and returns false, so false can mean either "no" or "failed". The three rule methods share one
 * match test over explicit rules only: same SID, same allow/deny type, identical inheritance and
 * propagation flags, and existing rights that cover every requested right. Setting and removing
 * read the current ACL, change it in memory, then write it back with SetAccessControl; nothing
 * changes on disk before that call.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Obrotro.Xaxd.Utils.Windows
{
    public static class Directory
    {
        public static bool HasProtectedAccessRules(string path)
        {
            // Precondition checks
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new NotSupportedException("The OS platform needs to be Windows");
            }

            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(path);
                // Returns true when the directory blocks inheritance from its parent.
                return directoryInfo.GetAccessControl().AreAccessRulesProtected;
            }
            catch { }

            return false;
        }

        public static bool RemoveSecurityInheritance(string path, bool preserverInheritance = false)
        {
            // Precondition checks
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new NotSupportedException("The OS platform needs to be Windows");
            }

            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(path);
                DirectorySecurity directorySecurity = directoryInfo.GetAccessControl();

                // Turns on protection so parent rules stop flowing in. With preserverInheritance
                // true, the rules currently inherited are copied in as explicit ones; with false,
                // they are dropped.
                directorySecurity.SetAccessRuleProtection(true, preserverInheritance);
                directoryInfo.SetAccessControl(directorySecurity);
                return true;
            }
            catch { }

            return false;
        }

        public static bool SetDirectorySecurity(string path, string accountName, FileSystemRights fileSystemRights = FileSystemRights.FullControl, InheritanceFlags inheritanceFlags = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags propagationFlags = PropagationFlags.None, AccessControlType accessControlType = AccessControlType.Allow)
        {
            // Precondition checks
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new NotSupportedException("The OS platform needs to be Windows");
            }

            try
            {
                // The account name is translated to a SID so its Value can be compared with the
                // rules read as SecurityIdentifier below; an unknown account throws and yields
                // false.
                IdentityReference identityReference = new NTAccount(accountName).Translate(typeof(SecurityIdentifier));
                DirectoryInfo directoryInfo = new DirectoryInfo(path);
                DirectorySecurity directorySecurity = directoryInfo.GetAccessControl();

                // if there's already a matching access rule present, bail out so we don't add it again (and potentially cause a UAC hang)
                var existingRules = directorySecurity.GetAccessRules(true, false, typeof(SecurityIdentifier));
                // GetAccessRules(true, false, …) returns explicit rules only, so a right the
                // account gets through inheritance does not count as existing, and a new explicit
                // rule is still added.
                bool ruleExists = false;
                foreach (FileSystemAccessRule ace in existingRules) {
                    // Rights use a superset test. Requesting ReadAndExecute matches an existing
                    // FullControl rule, because FullControl & ReadAndExecute == ReadAndExecute.
                    // Requesting FullControl against an existing Modify rule gives Modify, not
                    // FullControl, so there is no match.
                    if (ace.IdentityReference.Value == identityReference.Value &&
                        ace.AccessControlType == accessControlType &&
                        ace.InheritanceFlags == inheritanceFlags &&
                        ace.PropagationFlags == propagationFlags &&
                        (ace.FileSystemRights & fileSystemRights) == fileSystemRights)
                    {
                        ruleExists = true;
                        break;
                    }
                }

                if (!ruleExists)
                {
                    FileSystemAccessRule accessRule = new FileSystemAccessRule(identityReference, fileSystemRights, inheritanceFlags, propagationFlags, accessControlType);
                    directorySecurity.AddAccessRule(accessRule);
                    // The ACL is written back only when a rule was added, so a repeated call
                    // leaves the directory untouched.
                    directoryInfo.SetAccessControl(directorySecurity);
                }
                // Returns true both when a rule was added and when a matching one already existed.
                return true;
            }
            catch { }

            return false;
        }

        public static bool RemoveDirectorySecurity(string path, string accountName, FileSystemRights fileSystemRights = FileSystemRights.FullControl, InheritanceFlags inheritanceFlags = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags propagationFlags = PropagationFlags.None, AccessControlType accessControlType = AccessControlType.Allow)
        {
            // Precondition checks
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new NotSupportedException("The OS platform needs to be Windows");
            }

            try
            {
                IdentityReference identityReference = new NTAccount(accountName).Translate(typeof(SecurityIdentifier));
                DirectoryInfo directoryInfo = new DirectoryInfo(path);
                DirectorySecurity directorySecurity = directoryInfo.GetAccessControl();

                var existingRules = directorySecurity.GetAccessRules(true, false, typeof(SecurityIdentifier));
                bool ruleExists = false;
                foreach (FileSystemAccessRule ace in existingRules) {
                    if (ace.IdentityReference.Value == identityReference.Value &&
                        ace.AccessControlType == accessControlType &&
                        ace.InheritanceFlags == inheritanceFlags &&
                        ace.PropagationFlags == propagationFlags &&
                        (ace.FileSystemRights & fileSystemRights) == fileSystemRights)
                    {
                        ruleExists = true;
                        break;
                    }
                }

                // Only an existing match leads to a removal and write-back; when none is found,
                // the method returns false, not true.
                if (ruleExists)
                {
                    FileSystemAccessRule accessRule = new FileSystemAccessRule(identityReference, fileSystemRights, inheritanceFlags, propagationFlags, accessControlType);
                    // The rule built from the requested parameters is removed, not the matched
                    // entry itself, so the resulting ACL depends on how RemoveAccessRule
                    // reconciles the requested rights with that entry.
                    directorySecurity.RemoveAccessRule(accessRule);
                    directoryInfo.SetAccessControl(directorySecurity);
                    return true;
                }
            }
            catch { }

            return false;
        }

        public static bool HasDirectorySecurity(string path, string accountName, FileSystemRights fileSystemRights = FileSystemRights.FullControl, InheritanceFlags inheritanceFlags = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags propagationFlags = PropagationFlags.None, AccessControlType accessControlType = AccessControlType.Allow)
        {
            // Precondition checks
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new NotSupportedException("The OS platform needs to be Windows");
            }

            try
            {
                IdentityReference identityReference = new NTAccount(accountName).Translate(typeof(SecurityIdentifier));
                DirectoryInfo directoryInfo = new DirectoryInfo(path);
                DirectorySecurity directorySecurity = directoryInfo.GetAccessControl();

                var existingRules = directorySecurity.GetAccessRules(true, false, typeof(SecurityIdentifier));
                foreach (FileSystemAccessRule ace in existingRules) {
                    if (ace.IdentityReference.Value == identityReference.Value &&
                        ace.AccessControlType == accessControlType &&
                        ace.InheritanceFlags == inheritanceFlags &&
                        ace.PropagationFlags == propagationFlags &&
                        (ace.FileSystemRights & fileSystemRights) == fileSystemRights)
                    {
                        // Returns on the first rule that passes the same match test used when
                        // setting and removing.
                        return true;
                    }
                }
            }
            catch { }

            return false;
        }
    }
}
