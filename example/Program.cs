using System;
using System.Security.Cryptography.X509Certificates;
using Obrotro.Xaxd.Utils.Windows;

var certificate = Certificates.LocateCertificate(args.Length > 0 ? args[0] : "", StoreLocation.CurrentUser);
Console.WriteLine(certificate != null ? certificate.Subject : "No certificate found for that thumbprint.");
Console.WriteLine("Running in a container: " + ContainerUtils.IsRunningInContainer());
