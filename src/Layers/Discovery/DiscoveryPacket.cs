using System;
using System.Net;
using System.Net.NetworkInformation;

namespace Ixdalin.Net.Amc.Communications.Layers.Discovery
{
    /// <summary>
    /// Represents a simple storage class for AMC Discovery packages.
    /// </summary>
    internal sealed class DiscoveryPacket
    {
        /// <summary>
        /// The default class name for AMC devices.
        /// </summary>
        public const string DefaultClassName = "IXDALIN-AMC";

        /// <summary>
        /// Gets the operation this packet is used for.
        /// </summary>
        /// <value>The operation type.</value>
        public DiscoveryOperation Operation { get; }

        /// <summary>
        /// Gets the discovery class name - this should be 'IXDALIN-AMC' for Ixdalin AMC devices.
        /// </summary>
        /// <value>The name of the device class.</value>
        public string DeviceClassName { get; }

        /// <summary>
        /// Gets the packet flags.
        /// </summary>
        /// <value>The packet flags.</value>
        public DiscoveryPacketFlags Flags { get; }

        /// <summary>
        /// Gets the MAC address.
        /// </summary>
        /// <value>The MAC address.</value>
        public PhysicalAddress MacAddress { get; }

        /// <summary>
        /// Gets the serial number.
        /// </summary>
        /// <value>The serial number.</value>
        public string SerialNumber { get; }

        /// <summary>
        /// Gets the hostname.
        /// </summary>
        /// <value>The hostname or an empty string if the device has no host name.</value>
        public string Hostname { get; }

        /// <summary>
        /// Gets the static address of a desired AMC device.
        /// </summary>
        /// <value>The static address.</value>
        public IPAddress StaticAddress { get; }

        /// <summary>
        /// Gets the gateway address to be used in static mode.
        /// </summary>
        /// <value>The gateway address.</value>
        public IPAddress GatewayAddress { get; }

        /// <summary>
        /// Gets the subnet mask to be used in static mode.
        /// </summary>
        /// <value>The subnet mask.</value>
        public IPAddress SubnetMask { get; }

        /// <summary>
        /// Gets the listening port.
        /// </summary>
        /// <value>The port.</value>
        public int Port { get; }

        /// <summary>
        /// Gets the AMC device password.
        /// </summary>
        /// <value>The password.</value>
        public string Password { get; }

        /// <summary>
        /// Gets a value indicating whether this packet uses a custom key.
        /// </summary>
        /// <value><c>true</c> if the packet use a custom key; otherwise, <c>false</c>.</value>
        public bool UsesCustomKey { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DiscoveryPacket"/> class.
        /// </summary>
        /// <param name="operation">The operation type.</param>
        /// <param name="deviceClassName">The name of the device class. Normally "IXDALIN-AMC".</param>
        /// <param name="flags">The packet flags.</param>
        /// <param name="macAddress">The MAC address.</param>
        /// <param name="serialNumber">The serial number.</param>
        /// <param name="hostname">The hostname.</param>
        /// <param name="staticAddress">The static address of AMC device.</param>
        /// <param name="gatewayAddress">The gateway address to be used in static mode.</param>
        /// <param name="subnetMask">The subnet mask to be used in static mode.</param>
        /// <param name="port">The listening port.</param>
        /// <param name="password">The AMC password.</param>
        /// <exception cref="ArgumentNullException">
        /// deviceClassName
        /// or
        /// hostname
        /// or
        /// macAddress
        /// or
        /// password
        /// or
        /// staticAddress
        /// or
        /// gatewayAddress
        /// or
        /// subnetMask
        /// or
        /// serialNumber
        /// </exception>
        public DiscoveryPacket(
            DiscoveryOperation operation,
            string deviceClassName,
            DiscoveryPacketFlags flags,
            PhysicalAddress macAddress,
            string serialNumber,
            string hostname,
            IPAddress staticAddress,
            IPAddress gatewayAddress,
            IPAddress subnetMask,
            int port,
            string password)
            : this(operation, deviceClassName, flags, macAddress, serialNumber, hostname, staticAddress, gatewayAddress, subnetMask, port)
        {
            Password = password ?? throw new ArgumentNullException(nameof(password));
        }

        public DiscoveryPacket(
            DiscoveryOperation operation,
            string deviceClassName,
            DiscoveryPacketFlags flags,
            PhysicalAddress macAddress,
            string serialNumber,
            string hostname,
            IPAddress staticAddress,
            IPAddress gatewayAddress,
            IPAddress subnetMask,
            int port,
            bool usesCustomKey)
            : this(operation, deviceClassName, flags, macAddress, serialNumber, hostname, staticAddress, gatewayAddress, subnetMask, port)
        {
            UsesCustomKey = usesCustomKey;
            Password = null;
        }

        private DiscoveryPacket(
            DiscoveryOperation operation,
            string deviceClassName,
            DiscoveryPacketFlags flags,
            PhysicalAddress macAddress,
            string serialNumber,
            string hostname,
            IPAddress staticAddress,
            IPAddress gatewayAddress,
            IPAddress subnetMask,
            int port)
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
