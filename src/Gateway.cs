using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace Obrotro.Xaxd.Utils.Windows {
    /// <summary>
    /// Finds the default gateway of the interface Windows would use to reach an address.
    /// </summary>
    public static class Gateway {
        /// <summary>
        /// GetBestInterface returns zero on success and takes the address in network byte order as
        /// a uint.
        /// </summary>
        [DllImport("iphlpapi.dll", CharSet = CharSet.Auto)]
        private static extern int GetBestInterface(uint destAddr, out uint bestIfIndex);

        // Currently only handles IPv4
        public static IPAddress? GetGatewayForDestination(IPAddress address) {
            try {
                // call windows api to find the adapter that would be used to connect to this address
                if (GetBestInterface(BitConverter.ToUInt32(address.GetAddressBytes(), 0), out uint index) == 0) {
                    // with the index, go through network adapters and get the adapter's ip properties
                    // (code assumes result from GetBestInterface always will correspond to a local adapter;
                    // otherwise next line will be null)
                    NetworkInterface networkInterface = GetNetworkInterfaceByIndex(index);
                    IPInterfaceProperties? properties = networkInterface.GetIPProperties();
                    // getting the first gateway of the destination's address family is good enough (odds of having more than one are nearly zero)
                    if (properties?.GatewayAddresses?.FirstOrDefault(gateway => gateway.Address.AddressFamily == address.AddressFamily)?.Address is IPAddress gatewayAddress) {
                        // validate that the index returned by GetBestInterface is the same as what IPInterfaceProperties thinks the index is
                        // note it's possible to have both ipv4 and ipv6 properties, with potentially different indices, so just check the
                        // index for the ip version the called in with
                        if (networkInterface.Supports(NetworkInterfaceComponent.IPv4)) {
                            IPv4InterfaceProperties? ipv4Properties = properties.GetIPv4Properties();
                            if (ipv4Properties != null && ipv4Properties.Index == index) {
                                return gatewayAddress;
                            }
                        }
                        if (networkInterface.Supports(NetworkInterfaceComponent.IPv6)) {
                            IPv6InterfaceProperties? ipv6Properties = properties.GetIPv6Properties();
                            if (ipv6Properties != null && ipv6Properties.Index == index) {
                                return gatewayAddress;
                            }
                        }
                    }
                }
            }
            catch {
            }

            // Null when no interface, gateway or matching index is found, or on any failure.
            return null;
        }


        /// <summary>
        /// Tries IPv4 indices first, then IPv6. SingleOrDefault throws if two interfaces share an
        /// index.
        /// </summary>
        private static NetworkInterface? GetNetworkInterfaceByIndex(uint index) {
            NetworkInterface? networkInterface = NetworkInterface.GetAllNetworkInterfaces()
                .Where(thisInterface => thisInterface.Supports(NetworkInterfaceComponent.IPv4))
                .Select(thisInterface => (thisInterface, ipv4Properties: thisInterface.GetIPProperties().GetIPv4Properties()))
                .Where(a => a.ipv4Properties?.Index == index)
                .Select(a => a.thisInterface)
                .SingleOrDefault();

            if (networkInterface != null) {
                return networkInterface;
            }

            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(thisInterface => thisInterface.Supports(NetworkInterfaceComponent.IPv6))
                .Select(thisInterface => (thisInterface, ipv6Properties: thisInterface.GetIPProperties().GetIPv6Properties()))
                .Where(a => a.ipv6Properties?.Index == index)
                .Select(a => a.thisInterface)
                .SingleOrDefault();
        }
    }
}
