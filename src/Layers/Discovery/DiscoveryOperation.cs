namespace Ixdalin.Net.Amc.Communications.Layers.Discovery
{
/// <summary>
/// Operations of the Amc Discovery protocol.
/// </summary>
internal enum DiscoveryOperation : byte
    {
        /// <summary>
        /// The discovery request packet.
        /// </summary>
        DiscoveryRequest = 0x01,

        /// <summary>
        /// The discovery reply packet.
        /// </summary>
        DiscoveryReply = 0x02,

        /// <summary>
        /// The network configuration change packet.
        /// </summary>
        NetworkConfigChange = 0x03,

        /// <summary>
        /// The password change packet.
        /// </summary>
        PasswordChange = 0x04,

        /// <summary>
        /// The discovery reply packet, under the names the device side and the reply parser use.
        /// </summary>
        Response = DiscoveryReply,
        DiscoveryResponse = DiscoveryReply,

        /// <summary>
        /// The network configuration change packet, under the names the legacy client uses.
        /// </summary>
        SetConfigRequest = NetworkConfigChange,
        SetIpConfig = NetworkConfigChange,
    }
}
