namespace Ixdalin.Net.Amc.Communications.NetworkConfiguration
{
    using Ixdalin.Net.Amc.Communications.Discovery;
    using Ixdalin.Net.Amc.Communications.Extensions;
    using Ixdalin.Net.Amc.Communications.Layers.Discovery;
    using System;
    /*
    * Changes a device's network settings through the discovery layer instead of a multiplex service.
    * It first discovers the device at its endpoint to learn its MAC address, serial number and legacy
    * password. It then sends one SetIpConfig discovery packet that combines these with the requested
    * settings. No reply is read, so acceptance is not confirmed here.
    */
    using System.Net;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Configures a controller through the broadcast discovery protocol, used when the device does
    /// not support SmartSec.
    /// Represents a legacy implementation based on AMC MULTICAST algorithm
    /// instead of AMC INDY algorithm for AMCs that don't support INDY.
    /// </summary>
    internal sealed class LegacyNetworkConfigurationClient : INetworkConfigurationClient
    {
        private readonly EndPoint _endPoint;
        private readonly IInternalAmcDiscoveryClient _amcDiscoveryClient;
        private readonly IAmcDiscoveryLayer _discoveryLayer;

        public LegacyNetworkConfigurationClient(
            EndPoint endPoint,
            IInternalAmcDiscoveryClient amcDiscoveryClient,
            IAmcDiscoveryLayer discoveryLayer)
        {
            _endPoint = endPoint ?? throw new ArgumentNullException(nameof(endPoint));
            _amcDiscoveryClient = amcDiscoveryClient ?? throw new ArgumentNullException(nameof(amcDiscoveryClient));
            _discoveryLayer = discoveryLayer ?? throw new ArgumentNullException(nameof(discoveryLayer));
        }

        public async Task ChangeNetworkSettingsAsync(NetworkSettings settings, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            // Discovery supplies the MAC address, serial number and legacy password that the
            // set-config request must carry; without a discovered device nothing can be sent.
            DiscoveredAmcDevice discoveredAmcDevice = await _amcDiscoveryClient.DiscoverAmcAsync(_endPoint, cancellationToken).ConfigureAwait(false);
            // Discovery must succeed first; a null result stops the change before anything is sent.
            if (discoveredAmcDevice == null)
            {
                throw new InvalidOperationException($"Unable to discover the AMC {_endPoint}.");
            }

            // Only the DHCP and gateway bits are set here; every other flag stays clear.
            DiscoveryPacketFlags flags = DiscoveryPacketFlags.None;
            // The flags start empty and gain one bit for each enabled option. With UseDhcp and
            // UseGateway both true, the packet carries UseDhcp | UseGateway.
            if (settings.UseDhcp)
            {
                flags |= DiscoveryPacketFlags.UseDhcp;
            }

            if (settings.UseGateway)
            {
                flags |= DiscoveryPacketFlags.UseGateway;
            }

            var packet = new DiscoveryPacket(
                DiscoveryOperation.SetConfigRequest,
                DiscoveryPacket.DefaultClassName,
                flags,
                discoveredAmcDevice.MacAddress,
                discoveredAmcDevice.SerialNumber,
                settings.Hostname,
                settings.StaticAddress,
                settings.GatewayAddress,
                settings.SubnetMask,
                settings.Port,
                // The MAC address and serial number come from discovery, not from settings, and a missing
                // legacy key is sent as an empty string.
                discoveredAmcDevice.SecurityDetail.LegacyPassword.GetKey() ?? string.Empty);

            // The request is only sent; no reply is awaited, so success on the device is not
            // confirmed here.
            await _discoveryLayer.SendAsync(packet, cancellationToken).ConfigureAwait(false);
        }
    }
}
