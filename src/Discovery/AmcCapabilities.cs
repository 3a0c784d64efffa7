/*
 * What a discovered device says it can do, read from the flags of its discovery reply.
 */
using Ixdalin.Net.Amc.Communications.Layers.Discovery;

namespace Ixdalin.Net.Amc.Communications.Discovery;

public sealed class AmcCapabilities
{
    internal AmcCapabilities(DiscoveryPacketFlags flags)
    {
        SupportsKeyBasedSecurity = flags.HasFlag(DiscoveryPacketFlags.SupportsKeyBasedSecurity);
        SupportsProvisioning = flags.HasFlag(DiscoveryPacketFlags.SupportProvisioning);
        CanSetGateway = flags.HasFlag(DiscoveryPacketFlags.CanSetGateway);
        CanChangePort = flags.HasFlag(DiscoveryPacketFlags.CanChangePort);
    }

    /// <summary>
    /// Gets a value indicating whether the device supports SmartSec, the key based security.
    /// </summary>
    public bool SupportsKeyBasedSecurity { get; }

    public bool SupportsProvisioning { get; }

    public bool CanSetGateway { get; }

    public bool CanChangePort { get; }
}
