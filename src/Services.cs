using System.Security.Principal;

namespace Obrotro.Xaxd.Utils.Windows
{
    /// <summary>
    /// The kind of account a service runs as.
    /// </summary>
    public enum ServiceRunnerAccount
    {
        LocalSystem,
        LocalService,
        NetworkService,
        User
    }

    public static class Services
    {
        /// <summary>
        /// Returns the account name a service of the given kind runs as: the translated name of
        /// the built-in account, or accountName for User.
        /// </summary>
        public static string GetServiceAccount(ServiceRunnerAccount accountType, string accountName)
        {
            switch (accountType)
            {
                case ServiceRunnerAccount.LocalSystem:
                    return new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null).Translate(typeof(NTAccount)).Value;
                case ServiceRunnerAccount.LocalService:
                    return new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null).Translate(typeof(NTAccount)).Value;
                case ServiceRunnerAccount.NetworkService:
                    return new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null).Translate(typeof(NTAccount)).Value;
                default:
                    return accountName;
            }
        }
    }
}
