/*
 * Turns a discovery reply into a DiscoveredAmcDevice: the reply's settings, its key kind or legacy
 * password, the capabilities from its flags, and the address it came from.
 */
using System.Net;
using Ixdalin.Net.Amc.Communications.Layers.Discovery;
using Ixdalin.Net.Amc.Communications.NetworkConfiguration;

namespace Ixdalin.Net.Amc.Communications.Discovery;

internal sealed class DiscoveredAmcDeviceBuilder : IDiscoveredAmcDeviceBuilder
{
    public DiscoveredAmcDevice Build(IPEndPoint source, DiscoveryPacket packet)
    {
        if (packet == null)
        {
            throw new ArgumentNullException(nameof(packet));
        }

        var networkSettings = new NetworkSettings(
            packet.Hostname,
            packet.Flags.HasFlag(DiscoveryPacketFlags.UseDhcp),
            packet.StaticAddress,
            packet.Port,
            packet.Flags.HasFlag(DiscoveryPacketFlags.UseGateway),
            packet.GatewayAddress,
            packet.SubnetMask);

        return new DiscoveredAmcDevice(
            packet.SerialNumber,
            packet.MacAddress,
            source,
            new AmcCapabilities(packet.Flags),
            networkSettings,
            new SecurityDetail(packet.UsesCustomKey, packet.Password),
            packet.Flags);
    }
}
