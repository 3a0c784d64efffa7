/*
 * Finds the local subnets on which discovery packets can be broadcast. It walks the network
 * interfaces that are up, can carry IPv4, are not receive-only and are Ethernet or Wi-Fi, and
 * collects their unicast addresses. For each distinct address it builds one SubNetwork: the
 * address with port 0 as the source, and two targets on the AMC port. The first target is the
 * subnet's directed broadcast, worked out from the address and its mask, and the second is the
 * limited broadcast.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace Ixdalin.Net.Amc.Communications.Layers.Discovery
{
    /// <summary>
    /// Represents a part of the network address and the subnet address.
    /// </summary>
    internal sealed class SubnetGetter : ISubnetGetter
    {
        /// <summary>
        /// The broadcast port.
        /// </summary>
        private const int _amcBroadcastPort = 10001;

        /// <summary>
        /// Gets the network identifier.
        /// </summary>
        /// <returns>Returns a sequence of subnetworks.</returns>
        public IEnumerable<SubNetwork> GetAllSubNetworks()
        {
            var networks = new List<SubNetwork>();

            var addresses = new List<UnicastIPAddressInformation>();
            var interfaces = NetworkInterface.GetAllNetworkInterfaces();

            // Interfaces that fail these checks, or are of any other type such as loopback or
            // tunnel, add no addresses.
            foreach (var ni in interfaces)
            {
                if (!ni.Supports(NetworkInterfaceComponent.IPv4)
                    || ni.OperationalStatus != OperationalStatus.Up
                    || ni.IsReceiveOnly)
                {
                    continue;
                }

                switch (ni.NetworkInterfaceType)
                {
                    // Only ethernet and wifi 
                    case NetworkInterfaceType.Ethernet:
                    case NetworkInterfaceType.Ethernet3Megabit:
                    case NetworkInterfaceType.FastEthernetT:
                    case NetworkInterfaceType.FastEthernetFx:
                    case NetworkInterfaceType.Wireless80211:
                    case NetworkInterfaceType.GigabitEthernet:
                        addresses.AddRange(ni.GetIPProperties().UnicastAddresses);
                        break;
                }
            }

            // The list can also hold IPv6 addresses, since the interface filter only checks for
            // IPv4 support.
            foreach (var ip in addresses)
            {
                var source = new IPEndPoint(ip.Address, 0);
                // An address found on more than one interface yields one entry, because IPEndPoint
                // equality compares the address and the port, and the port is always 0 here.
                if (networks.Any(n => n.SourceAddress.Equals(source)))
                {
                    continue;
                }

                var broadcastAddress = GetDirectedBroadcastAddress(ip);
                // A null result means the address and mask bytes differ in length, so the address
                // is skipped and no SubNetwork is made for it.
                if (broadcastAddress == null)
                {
                    continue;
                }

                var directedBroadcastTarget = new IPEndPoint(broadcastAddress, _amcBroadcastPort);
                // Every SubNetwork gets this same limited broadcast target next to its own
                // directed one.
                var limitedBroadcastTarget = new IPEndPoint(IPAddress.Broadcast, _amcBroadcastPort);

                networks.Add(new SubNetwork(
                    source,
                    new[] { directedBroadcastTarget, limitedBroadcastTarget }));
            }

            return networks;
        }

        /// <summary>
        /// Gets the directed broadcast address.
        /// </summary>
        /// <param name="unicastAddress">The unicast address.</param>
        /// <returns>The broadcast IP address.</returns>
        private static IPAddress GetDirectedBroadcastAddress(UnicastIPAddressInformation unicastAddress)
        {
            if (unicastAddress == null)
            {
                throw new ArgumentNullException(nameof(unicastAddress));
            }

            var ipAddressBytes = unicastAddress.Address.GetAddressBytes();
            var subnetMaskBytes = unicastAddress.IPv4Mask.GetAddressBytes();

            if (ipAddressBytes.Length != subnetMaskBytes.Length)
            {
                return null;
            }

            var broadcastAddress = new byte[ipAddressBytes.Length];
            for (var i = 0; i < ipAddressBytes.Length; i++)
            {
                broadcastAddress[i] = (byte)(ipAddressBytes[i] | ~subnetMaskBytes[i]);
            }

            return new IPAddress(broadcastAddress);
        }
    }
}
