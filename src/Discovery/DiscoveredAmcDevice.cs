using System;
using System.Net;
using System.Net.NetworkInformation;
using Ixdalin.Net.Amc.Communications.Layers.Discovery;
using Ixdalin.Net.Amc.Communications.NetworkConfiguration;

namespace Ixdalin.Net.Amc.Communications.Discovery;

/// <summary>
/// Represents a ne discovered device.
/// </summary>
public sealed class DiscoveredAmcDevice
{
    /// <summary>
    /// Gets the serial number of discovered device.
    /// </summary>
    public string SerialNumber { get; }

    /// <summary>
    /// Gets the MAC address of discovered device.
    /// </summary>
    public PhysicalAddress MacAddress { get; }

    /// <summary>
    /// Gets the current <see cref="IPEndPoint"/> address of the device.
    /// </summary>
    /// <remarks>
    /// This endpoint that will be used to communicate with the device.
    /// </remarks>
    public IPEndPoint CurrentIpEndpoint { get; }

    /// <summary>
    /// Gets the current IP address of the device. This value is same as <code>CurrentIpEndpoint.Address</code>.
    /// </summary>
    public IPAddress CurrentAddress => CurrentIpEndpoint?.Address;

    /// <summary>
    /// Gets the device capabilities.
    /// </summary>
    public AmcCapabilities Capabilities { get; }

    /// <summary>
    /// Gets the network settings of the device
    /// </summary>
    public NetworkSettings NetworkSettings { get; }

    /// <summary>
    /// Gets the security detail of the device
    /// </summary>
    public SecurityDetail SecurityDetail { get; }

    internal DiscoveryPacketFlags Flags { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="DiscoveredAmcDevice"/> class.
    /// </summary>
    /// <param name="serialNumber">The serial number.</param>
    /// <param name="macAddress">The MAC address.</param>
    /// <param name="currentIpEndpoint">The current IP endpoint.</param>
    /// <param name="capabilities">The device capabilities.</param>
    /// <param name="networkSettings">The network settings.</param>
    /// <param name="securityDetail">The security details.</param>
    public DiscoveredAmcDevice(string serialNumber, PhysicalAddress macAddress, IPEndPoint currentIpEndpoint, AmcCapabilities capabilities, NetworkSettings networkSettings, SecurityDetail securityDetail) : this(serialNumber, macAddress, currentIpEndpoint, capabilities, networkSettings, securityDetail, DiscoveryPacketFlags.None)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DiscoveredAmcDevice"/> class.
    /// </summary>
    /// <param name="serialNumber">The serial number.</param>
    /// <param name="macAddress">The MAC address.</param>
    /// <param name="currentIpEndpoint">The current IP endpoint.</param>
    /// <param name="capabilities">The device capabilities.</param>
    /// <param name="networkSettings">The network settings.</param>
    /// <param name="securityDetail">The security details.</param>
    /// <param name="packetFlags">The discovery packet flags.</param>
    internal DiscoveredAmcDevice(string serialNumber, PhysicalAddress macAddress, IPEndPoint currentIpEndpoint, AmcCapabilities capabilities, NetworkSettings networkSettings, SecurityDetail securityDetail, DiscoveryPacketFlags packetFlags)
    {
        if (string.IsNullOrEmpty(serialNumber))
        {
            throw new ArgumentNullException(nameof(serialNumber));
        }

        SerialNumber = serialNumber;
        MacAddress = macAddress ?? throw new ArgumentNullException(nameof(macAddress));
        CurrentIpEndpoint = currentIpEndpoint ?? throw new ArgumentNullException(nameof(currentIpEndpoint));
        Capabilities = capabilities ?? throw new ArgumentNullException(nameof(capabilities));
        NetworkSettings = networkSettings ?? throw new ArgumentNullException(nameof(networkSettings));
        SecurityDetail = securityDetail ?? throw new ArgumentNullException(nameof(securityDetail));
        Flags = packetFlags;
    }

    /// <inheritdoc cref="object.ToString"/>
    public override string ToString()
    {
        return $"{NetworkSettings.Hostname};{MacAddress};{NetworkSettings.StaticAddress};{NetworkSettings.Port};{(NetworkSettings.UseDhcp ? "yes" : "no")};{CurrentAddress};{SerialNumber}";
    }
}
