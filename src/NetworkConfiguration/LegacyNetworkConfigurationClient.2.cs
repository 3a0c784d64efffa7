namespace Ixdalin.Net.Amc.Communications.NetworkConfiguration
{
    using Ixdalin.Net.Amc.Communications.Discovery;
    using Ixdalin.Net.Amc.Communications.Extensions;
    using Ixdalin.Net.Amc.Communications.Layers.Discovery;
    using System;
    using System.Net;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Configures a controller through the broadcast discovery protocol, used when the device does
    /// not support SmartSec.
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
            if (discoveredAmcDevice == null)
            {
                throw new InvalidOperationException($"Unable to discover the AMC {_endPoint}.");
            }

            // Only the DHCP and gateway bits are set here; every other flag stays clear.
            DiscoveryPacketFlags flags = DiscoveryPacketFlags.None;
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
                "IXDALIN-AMC",
                flags,
                discoveredAmcDevice.MacAddress,
                discoveredAmcDevice.SerialNumber,
                settings.Hostname,
                settings.StaticAddress,
                settings.GatewayAddress,
                settings.SubnetMask,
                settings.Port,
                discoveredAmcDevice.SecurityDetail.LegacyPassword.GetKey() ?? string.Empty);

            // The request is only sent; no reply is awaited, so success on the device is not
            // confirmed here.
            await _discoveryLayer.SendAsync(packet, cancellationToken).ConfigureAwait(false);
        }
    }
}
