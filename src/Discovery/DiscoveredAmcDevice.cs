namespace Ixdalin.Net.Amc.Communications.Discovery
{
    using System;
    using System.Net;
    using System.Net.NetworkInformation;
    using Ixdalin.Net.Amc.Communications.NetworkConfiguration;
    using Ixdalin.Net.Amc.Communications.Layers.Discovery;

    /// <summary>
    /// Represents a device discovered by AMC <see cref="DiscoveryService"/>.
    /// </summary>
    public sealed class DiscoveredAmcDevice
    {
        /// <summary>
        /// Gets the serial number received from remote AMC device.
        /// </summary>
        public string SerialNumber { get; }

        /// <summary>
        /// Gets the MAC address received from remote AMC device.
        /// </summary>
        public PhysicalAddress MacAddress { get; }

        /// <summary>
        /// Gets the remote IP address received from remote AMC device.
        /// </summary>
        public IPAddress CurrentAddress => CurrentIpEndpoint?.Address;

        /// <summary>
        /// Gets the remote IP address received from remote AMC device.
        /// </summary>
        public IPEndPoint CurrentIpEndpoint { get; }

        /// <summary>
        /// Gets the capabilities of the device
        /// </summary>
        public AmcCapabilities Capabilities { get; }

        /// <summary>
        /// Gets the network configuration settings on AMC device.
        /// </summary>
        public NetworkSettings NetworkSettings { get; }

        /// <summary>
        /// Gets the security details of the device.
        /// </summary>
        public SecurityDetail SecurityDetail { get; }

        /// <summary>
        /// Gets the packet flags of the custom package the device is responding
        /// with (<see cref="DiscoveryPackets.InfoResponse"/>).
        /// </summary>
        internal DiscoveryPacketFlags Flags { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DiscoveredAmcDevice" /> class.
        /// </summary>
        /// <param name="serialNumber">The serial number.</param>
        /// <param name="macAddress">The MAC address.</param>
        /// <param name="currentIpEndpoint">The current AMC remote IP.</param>
        /// <param name="capabilities">The device capabilities.</param>
        /// <param name="networkSettings">The AMC network settings.</param>
        /// <param name="securityDetail">The device security details.</param>
        /// <exception cref="ArgumentNullException">serialNumber
        /// or
        /// macAddress
        /// or
        /// currentIpEndpoint
        /// or
        /// capabilities
        /// or
        /// networkSettings
        /// or
        /// securityDetail</exception>
        public DiscoveredAmcDevice(
            string serialNumber,
            PhysicalAddress macAddress,
            IPEndPoint currentIpEndpoint,
            AmcCapabilities capabilities,
            NetworkSettings networkSettings,
            SecurityDetail securityDetail) :
                this(
                    serialNumber,
                    macAddress,
                    currentIpEndpoint,
                    capabilities,
                    networkSettings,
                    securityDetail,
                    DiscoveryPacketFlags.None)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DiscoveredAmcDevice" /> class.
        /// </summary>
        /// <param name="serialNumber">The serial number.</param>
        /// <param name="macAddress">The MAC address.</param>
        /// <param name="currentIpEndpoint">The current AMC remote IP.</param>
        /// <param name="capabilities">The device capabilities.</param>
        /// <param name="networkSettings">The AMC network settings.</param>
        /// <param name="securityDetail">The device security details.</param>
        /// <param name="packetFlags">The custom discovery packet flags.</param>
        /// <exception cref="ArgumentNullException">serialNumber
        /// or
        /// macAddress
        /// or
        /// currentIpEndpoint
        /// or
        /// capabilities
        /// or
        /// networkSettings
        /// or
        /// securityDetail</exception>
        internal DiscoveredAmcDevice(
            string serialNumber,
            PhysicalAddress macAddress,
            IPEndPoint currentIpEndpoint,
            AmcCapabilities capabilities,
            NetworkSettings networkSettings,
            SecurityDetail securityDetail,
            DiscoveryPacketFlags packetFlags)
        {
            // An empty serial number is rejected the same as null, and both surface as
            // ArgumentNullException rather than ArgumentException, so callers catching by type see
            // one exception for either case.
            if (string.IsNullOrEmpty(serialNumber))
            {
                throw new ArgumentNullException(nameof(serialNumber));
            }

            SerialNumber = serialNumber;
            // Every reference argument except the flags is required; the public overload passes
            // DiscoveryPacketFlags.None, so only internal callers can set packet flags.
            MacAddress = macAddress ?? throw new ArgumentNullException(nameof(macAddress));
            // CurrentAddress is derived from this endpoint, so after this check it never returns
            // null for a constructed instance despite its null-conditional access.
            CurrentIpEndpoint = currentIpEndpoint ?? throw new ArgumentNullException(nameof(currentIpEndpoint));
            Capabilities = capabilities ?? throw new ArgumentNullException(nameof(capabilities));
            NetworkSettings = networkSettings ?? throw new ArgumentNullException(nameof(networkSettings));
            SecurityDetail = securityDetail ?? throw new ArgumentNullException(nameof(securityDetail));
            // Flags is a value type and needs no check; it records which custom info response the
            // device answered with.
            Flags = packetFlags;
        }

        /// <summary>
        /// Returns a <see cref="string" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="string" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // Fields are joined with semicolons in a fixed order: hostname, MAC, static address,
            // port, DHCP as "yes" or "no", current address, serial. Any field that itself contains
            // a semicolon will shift the columns for a reader splitting on it. For example a host
            // "amc1" on port 3001 with DHCP off yields "amc1;...;3001;no;...".
            return $"{NetworkSettings.Hostname};{MacAddress};{NetworkSettings.StaticAddress};" +
                $"{NetworkSettings.Port};{(NetworkSettings.UseDhcp ? "yes" : "no")};{CurrentAddress};{SerialNumber}";
        }
    }
}
