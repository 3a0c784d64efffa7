/*
 * The discovery reply as the device side builds it (DiscoveryService); the host side reads replies
 * into Layers.Discovery.DiscoveryPacket.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using Ixdalin.Net.Amc.Communications.Layers.Discovery;

namespace Ixdalin.Net.Amc.Communications.Discovery;

/// <summary>
/// Immutable value holder: every property is get-only and is set once in the constructor.
/// </summary>
internal sealed class DeviceDiscoveryPacket
{
    public DiscoveryOperation Operation { get; }

    public string DeviceClassName { get; }

    public DiscoveryPacketFlags Flags { get; }

    public PhysicalAddress MacAddress { get; }

    public string SerialNumber { get; }

    public string Hostname { get; }

    public IPAddress StaticAddress { get; }

    public IPAddress GatewayAddress { get; }

    public IPAddress SubnetMask { get; }

    public ushort Port { get; }

    public DeviceKeyKind DeviceKeyKind { get; }

    /// <summary>
    /// Every reference argument is rejected when null, but empty strings pass, unlike
    /// DiscoveredAmcDevice, which rejects an empty serial number. The operation, flags, key kind
    /// and port are stored without checks, so undefined enum values are kept exactly as given.
    /// </summary>
    public DeviceDiscoveryPacket(DiscoveryOperation operation, string deviceClassName, DiscoveryPacketFlags flags, PhysicalAddress macAddress,string serialNumber, string hostname, IPAddress staticAddress, IPAddress gatewayAddress, IPAddress subnetMask, ushort port, DeviceKeyKind deviceKeyKind)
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
        // As a ushort, the port is already limited to the range 0 to 65535, and zero is accepted.
        Port = port;
        DeviceKeyKind = deviceKeyKind;
    }
}
