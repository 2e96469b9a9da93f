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
            WellKnownSidType sidType;
            switch (accountType)
            {
                case ServiceRunnerAccount.LocalSystem:
                    sidType = WellKnownSidType.LocalSystemSid;
                    break;
                case ServiceRunnerAccount.LocalService:
                    sidType = WellKnownSidType.LocalServiceSid;
                    break;
                case ServiceRunnerAccount.NetworkService:
                    sidType = WellKnownSidType.NetworkServiceSid;
                    break;
                default:
                    return accountName;
            }

            return new SecurityIdentifier(sidType, null).Translate(typeof(NTAccount)).Value;
        }
    }
}
