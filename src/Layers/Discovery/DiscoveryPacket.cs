using System;
using System.Net;
using System.Net.NetworkInformation;

namespace Ixdalin.Net.Amc.Communications.Layers.Discovery
{
    internal sealed class DiscoveryPacket
    {
        public const string DefaultClassName = "IXDALIN-AMC";

        public DiscoveryOperation Operation { get; }
        public string DeviceClassName { get; }
        public DiscoveryPacketFlags Flags { get; }
        public PhysicalAddress MacAddress { get; }
        public string SerialNumber { get; }
        public string Hostname { get; }
        public IPAddress StaticAddress { get; }
        public IPAddress GatewayAddress { get; }
        public IPAddress SubnetMask { get; }
        public int Port { get; }
        public string Password { get; }
        public bool UsesCustomKey { get; }

        public DiscoveryPacket(DiscoveryOperation operation, string deviceClassName, DiscoveryPacketFlags flags, PhysicalAddress macAddress, string serialNumber, string hostname, IPAddress staticAddress, IPAddress gatewayAddress, IPAddress subnetMask, int port, string password)
            : this(operation, deviceClassName, flags, macAddress, serialNumber, hostname, staticAddress, gatewayAddress, subnetMask, port)
        {
            Password = password ?? throw new ArgumentNullException(nameof(password));
        }

        public DiscoveryPacket(DiscoveryOperation operation, string deviceClassName, DiscoveryPacketFlags flags, PhysicalAddress macAddress, string serialNumber, string hostname, IPAddress staticAddress, IPAddress gatewayAddress, IPAddress subnetMask, int port, bool usesCustomKey)
            : this(operation, deviceClassName, flags, macAddress, serialNumber, hostname, staticAddress, gatewayAddress, subnetMask, port)
        {
            UsesCustomKey = usesCustomKey;
            Password = null;
        }

        private DiscoveryPacket(DiscoveryOperation operation, string deviceClassName, DiscoveryPacketFlags flags, PhysicalAddress macAddress, string serialNumber, string hostname, IPAddress staticAddress, IPAddress gatewayAddress, IPAddress subnetMask, int port)
        {
            Operation = operation;
            DeviceClassName = deviceClassName ?? throw new ArgumentNullException(nameof(deviceClassName));
            Flags = flags;
            MacAddress = macAddress ?? throw new ArgumentNullException(nameof(macAddress));
            SerialNumber = serialNumber ?? throw new ArgumentNullException(nameof(serialNumber));
            Hostname = hostname ?? throw new ArgumentNullException(nameof(hostname));
            StaticAddress = staticAddress ?? throw new ArgumentNullException(nameof(staticAddress));
            GatewayAddress = gatewayAddress ?? throw new ArgumentNullException(nameof(gatewayAddress));
            SubnetMask = subnetMask ?? throw new ArgumentNullException(nameof(subnetMask));
            Port = port;
        }
    }
}
