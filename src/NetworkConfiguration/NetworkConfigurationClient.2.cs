namespace Ixdalin.Net.Amc.Communications.NetworkConfiguration
{
    using Ixdalin.Net.Amc.Communications.Exceptions;
    using Ixdalin.Net.Amc.Communications.Extensions;
    using Ixdalin.Net.Amc.Communications.Layers.Multiplex;
    using Ixdalin.Net.Amc.Communications.ServiceInventory;
    using System;
    using System.Reactive.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Sends network settings over a multiplexed secure session and requires the device to
    /// acknowledge with a single success byte.
    /// </summary>
    internal sealed class NetworkConfigurationClient : INetworkConfigurationClient
    {
        /// <summary>
        /// The only reply payload accepted as success is one byte equal to this value.
        /// </summary>
        private const byte _success = 0;

        private readonly IMultiplexLayer _multiplexLayer;
        private readonly INetworkSettingsSerializer _networkSettingsSerializer;

        public NetworkConfigurationClient(IMultiplexLayer multiplexLayer, INetworkSettingsSerializer networkSettingsSerializer)
        {
            _multiplexLayer = multiplexLayer ?? throw new ArgumentNullException(nameof(multiplexLayer));
            _networkSettingsSerializer = networkSettingsSerializer ?? throw new ArgumentNullException(nameof(networkSettingsSerializer));
        }

        public async Task ChangeNetworkSettingsAsync(NetworkSettings settings, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            ServiceIdentifier serviceIdentifier = ServiceIdentifier.NetworkConfiguration;

            // The filter is built before sending so the reply on this service is matched among
            // other multiplexed traffic.
            IObservable<MultiplexPacket> filteredPackets =
                _multiplexLayer.WhenPacketReceived
                               .Where(packet => packet.Service == serviceIdentifier);

            byte[] payload = _networkSettingsSerializer.Serialize(settings);
            var sendPacket = new MultiplexPacket(serviceIdentifier, payload);
            // Keeps resending the request until a packet for the network configuration service
            // arrives or the token is cancelled.
            MultiplexPacket receivedPacket = await _multiplexLayer.ResendUntilReplyAvailableAsync(sendPacket, filteredPackets, cancellationToken);
            // Any reply longer than one byte, or one byte other than zero, is a rejection.
            if (receivedPacket.Payload.Length != 1 || receivedPacket.Payload[0] != _success)
            {
                // The first reply byte is passed on as the device's error code; an empty reply
                // would make this index throw instead.
                throw new DeviceOperationFailedException("Network settings not accepted by device.", receivedPacket.Payload[0]);
            }
        }
    }
}
