using System;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace Obrotro.Xaxd.Utils.Windows.Tests
{
    public class LibraryTests
    {
        [Fact]
        public void LocateCertificateFindsByThumbprintInAnyCase()
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=Obrotro locate test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            using var certificate = X509CertificateLoader.LoadCertificate(created.Export(X509ContentType.Cert));
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
            try
            {
                X509Certificate2 found = Certificates.LocateCertificate(certificate.Thumbprint.ToLowerInvariant(), StoreLocation.CurrentUser);
                Assert.Equal(certificate.Thumbprint, found?.Thumbprint);
                Assert.Null(Certificates.LocateCertificate(new string('0', 40), StoreLocation.CurrentUser));
                Assert.Null(Certificates.LocateCertificate(string.Empty, StoreLocation.CurrentUser));
            }
            finally
            {
                store.Remove(certificate);
            }
        }

        [Fact]
        public void IsRunningInContainerIsFalseOffWindowsAlsoWhenCached()
        {
            Assert.False(ContainerUtils.IsRunningInContainer());
            Assert.False(ContainerUtils.IsRunningInContainer());
        }

        [Fact]
        public void WindowsGuardedCallsRefuseOffWindows()
        {
            Assert.Throws<NotSupportedException>(() => Groups.DoesLocalGroupExists("g"));
            Assert.Throws<NotSupportedException>(() => Groups.CreateLocalGroup("g", "c"));
            Assert.Throws<NotSupportedException>(() => Groups.RemoveLocalGroup("g"));
            Assert.Throws<NotSupportedException>(() => Directory.HasProtectedAccessRules("/tmp"));
            Assert.Throws<NotSupportedException>(() => Directory.RemoveSecurityInheritance("/tmp"));
            Assert.Throws<NotSupportedException>(() => Directory.SetDirectorySecurity("/tmp", "u"));
            Assert.Throws<NotSupportedException>(() => Directory.RemoveDirectorySecurity("/tmp", "u"));
            Assert.Throws<NotSupportedException>(() => Directory.HasDirectorySecurity("/tmp", "u"));
            Assert.Throws<NotSupportedException>(() => MachineId.GetMachineId());
            Assert.Throws<NotSupportedException>(() => Http.ReserveUrl("http://+:8080/", "u"));
            Assert.Throws<NotSupportedException>(() => Http.FreeUrl("http://+:8080/", "u"));
            var binding = new Http.CertificateBinding("AB12", "MY", new IPEndPoint(IPAddress.Loopback, 8443), Guid.NewGuid());
            Assert.Throws<NotSupportedException>(() => Http.BindCertificate(binding));
            Assert.Throws<NotSupportedException>(() => Http.DeleteCertificateBinding(new[] { binding.IpPort }));
            Assert.False(Http.ReserveUrl("http://+:8080/;http://+:8081", ServiceRunnerAccount.User, "u"));
            Assert.False(Http.RemoveUrlReservation("http://+:8080/;http://+:8081", ServiceRunnerAccount.User, "u"));
        }

        [Fact]
        public void NullArgumentsAreRefused()
        {
            // GetAccountRights(null) is left out: its null check goes through SecurityIdentifier's
            // == operator, which throws PlatformNotSupportedException off Windows.
            Assert.Throws<ArgumentNullException>(() => LSAUtilities.GetRightAccountList(null));
            Assert.Throws<ArgumentNullException>(() => Machine.FindObjectSid(null));
        }

        [Fact]
        public void GatewayForOffLinkAddressIsTheRoutesVia()
        {
            const string address = "198.51.100.7";
            var ip = Process.Start(new ProcessStartInfo("ip", "route get " + address) { RedirectStandardOutput = true });
            string[] words = ip.StandardOutput.ReadToEnd().Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            ip.WaitForExit();
            int via = Array.IndexOf(words, "via");

            IPAddress gateway = Gateway.GetGatewayForDestination(IPAddress.Parse(address));

            Assert.Equal(via < 0 ? null : words[via + 1], gateway?.ToString());
        }
    }
}
