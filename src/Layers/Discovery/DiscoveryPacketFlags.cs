namespace Ixdalin.Net.Amc.Communications.Layers.Discovery
{
using System;

/// <summary>
/// Discovery packet flags. Used as Flags field of discovery packets.
/// </summary>
[FlagsAttribute]
internal enum DiscoveryPacketFlags
    {
        /// <summary>
        /// No flags.
        /// </summary>
        None = 0x00,

        /// <summary>
        /// Use DHCP for address assignment.
        /// In case of CanChangePort flag, this flag is used to indicate addressing request.
        /// </summary>
        UseDhcp = 0x01,

        /// <summary>
        /// Use gateway.
        /// </summary>
        UseGateway = 0x02,

        /// <summary>
        /// Allow extended data packets.
        /// </summary>
        AllowExtendedData = 0x04,

        /// <summary>
        /// Allows key-based packet security.
        /// </summary>
        AllowKeyBasedSecurity = 0x0010,

        /// <summary>
        /// Device supports key-based security.
        /// </summary>
        SupportsKeyBasedSecurity = 0x0100,

        /// <summary>
        /// Device supports provisioning of device key.
        /// </summary>
        SupportProvisioning = 0x0200,

        /// <summary>
        /// Packet has extended data.
        /// </summary>
        HasExtendedData = 0x2000,

        /// <summary>
        /// Device supports setting of Gateway address.
        /// </summary>
        CanSetGateway = 0x4000,

        /// <summary>
        /// Device supports change of port number.
        /// </summary>
        CanChangePort = 0x8000,

        /// <summary>
        /// Device Capability Flags.
        /// </summary>
        CapabilityFlags = AllowExtendedData | AllowKeyBasedSecurity,

        /// <summary>
        /// Known Flags.
        /// </summary>
        KnownFlags = 0xE317
    }
}
