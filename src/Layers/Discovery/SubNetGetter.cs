using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using static Ixdalin.Net.Amc.Communications.Diagnostic.TraceLog;

namespace Ixdalin.Net.Amc.Communications.Layers.Discovery
{
    internal sealed class SubnetGetter : ISubnetGetter
    {
        private const int _amcBroadcastPort = 10001;

        public IEnumerable<SubNetwork> GetAllSubNetworks()
        {
#pragma warning disable CA1508 // Avoid dead conditional code
            List<SubNetwork> subNetworks = new();
#pragma warning restore CA1508 // Avoid dead conditional code
            List<UnicastIPAddressInformation> allUnicastIPv4Addresses = new();

            // Loop over AmcConnectionType.Ethernet network interfaces
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (!networkInterface.Supports(NetworkInterfaceComponent.IPv4) || networkInterface.OperationalStatus != OperationalStatus.Up || networkInterface.IsReceiveOnly)
                {
                    continue;
                }

                if (networkInterface.NetworkInterfaceType switch
                {
                    NetworkInterfaceType.Ethernet => true,
                    NetworkInterfaceType.Ethernet3Megabit => true,
                    NetworkInterfaceType.FastEthernetT => true,
                    NetworkInterfaceType.FastEthernetFx => true,
                    NetworkInterfaceType.Wireless80211 => true,
                    NetworkInterfaceType.GigabitEthernet => true,
                    _ => false
                })
                {
                    allUnicastIPv4Addresses.AddRange(networkInterface.GetIPProperties().UnicastAddresses);
                }
            }

            foreach (UnicastIPAddressInformation unicastAddress in allUnicastIPv4Addresses)
            {
                var source = new IPEndPoint(unicastAddress.Address, 0);

                // Ignore duplicated subnets
                if (subNetworks.Any(n => Equals(n.SourceAddress, source)))
                {
                    continue;
                }

                var directedBroadcastAddress = GetDirectedBroadcastAddress(unicastAddress);

                // Ignore broken subnet configurations
                if (directedBroadcastAddress == null)
                {
                    continue;
                }

                var destDirected = new IPEndPoint(directedBroadcastAddress, _amcBroadcastPort);
                var destLocal = new IPEndPoint(IPAddress.Broadcast, _amcBroadcastPort);

                subNetworks.Add(new SubNetwork(source, new IPEndPoint[] { destDirected, destLocal }));
            }

            return subNetworks;
        }

        private static IPAddress GetDirectedBroadcastAddress(UnicastIPAddressInformation unicastAddress)
        {
            if (unicastAddress == null)
            {
                throw new System.ArgumentNullException(nameof(unicastAddress));
            }

            byte[] addrBytes = unicastAddress.Address.GetAddressBytes();
            byte[] maskBytes = unicastAddress.IPv4Mask.GetAddressBytes();

            if (addrBytes.Length != maskBytes.Length)
            {
                return null;
            }

            byte[] result = new byte[addrBytes.Length];
            for (int i = 0; i < addrBytes.Length; i++)
            {
                result[i] = (byte)(addrBytes[i] | ~maskBytes[i]);
            }

            return new IPAddress(result);
        }
    }
}
