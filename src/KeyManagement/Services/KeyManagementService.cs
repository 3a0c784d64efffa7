/*
 * Sends key-management bytes by wrapping them in a multiplex packet tagged with the key-management
 * service identifier and passing it to the secure multiplex layer. Receiving works the other way:
 * it filters that layer's packet stream down to the same identifier and exposes only the payloads.
 * The single layer given to the constructor serves both directions.
 */
using System;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Net.Amc.Communications.Layers.Multiplex;
using Ixdalin.Net.Amc.Communications.ServiceInventory;

namespace Ixdalin.Net.Amc.Communications.KeyManagement.Services
{
    /// <inheritdoc cref="IKeyManagementService"/>
    internal sealed class KeyManagementService : IKeyManagementService
    {
        private readonly IMultiplexLayer _secureMultiplexLayer;

        public KeyManagementService(IMultiplexLayer secureMultiplexLayer)
        {
            _secureMultiplexLayer = secureMultiplexLayer ?? throw new ArgumentNullException(nameof(secureMultiplexLayer));
        }

        /// <inheritdoc cref="IKeyManagementService.SendAsync"/>
        public Task SendAsync(byte[] buffer, CancellationToken cancellationToken = default)
        {
            // SendAsync is not async, so null or empty buffers throw to the caller directly rather
            // than through the returned task.
            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }

            if (buffer.Length == 0)
            {
                throw new ArgumentException("Value cannot be an empty collection.", nameof(buffer));
            }

            // The KeyManagement tag is the same value the receive filter matches on.
            var multiplexPacket = new MultiplexPacket(ServiceIdentifier.KeyManagement, buffer);
            return _secureMultiplexLayer.SendAsync(multiplexPacket, cancellationToken);
        }

        /// <inheritdoc cref="IKeyManagementService.WhenKeyChangeReceived"/>
        public IObservable<byte[]> WhenKeyChangeReceived =>
            from packet in _secureMultiplexLayer.WhenPacketReceived
            where packet.Service == ServiceIdentifier.KeyManagement
            select packet.Payload;
    }
}
