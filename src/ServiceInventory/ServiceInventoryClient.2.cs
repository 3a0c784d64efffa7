using Ixdalin.Net.Amc.Communications.Extensions;
using Ixdalin.Net.Amc.Communications.Layers.Multiplex;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.Net.Amc.Communications.ServiceInventory
{
    /// <summary>
    /// Provides a client for the service inventory.
    /// </summary>
    internal sealed class ServiceInventoryClient : IServiceInventoryClient
    {
        private readonly IMultiplexLayer _multiplexLayer;
        private readonly ServiceLayer _serviceLayer;

        public ServiceInventoryClient(IMultiplexLayer multiplexLayer)
        {
            _multiplexLayer = multiplexLayer ?? throw new ArgumentNullException(nameof(multiplexLayer));
            _serviceLayer = multiplexLayer.ServiceLayer;
        }

        public async Task<IReadOnlyCollection<ServiceIdentifier>> GetAllSupportedServicesAsync(CancellationToken cancellationToken)
        {
            // Queries the inventory service on the same layer as the multiplexer: ID 0x00 on
            // Normal or Secure.
            var serviceIdentifier = _serviceLayer == ServiceLayer.Normal ? ServiceIdentifier.Inventory : ServiceIdentifier.SecureInventory;
            // Only replies carrying the inventory service identifier complete the request.
            IObservable<MultiplexPacket> observable = _multiplexLayer.WhenPacketReceived.Where(packet => packet.Service == serviceIdentifier);
            var multiplexPacket = new MultiplexPacket(serviceIdentifier, null);
            // Resends the empty request until a matching reply arrives or the token is cancelled.
            var payload = (await _multiplexLayer.ResendUntilReplyAvailableAsync(multiplexPacket, observable, cancellationToken)).Payload;
            // Each payload byte is one service ID on this layer; a null payload yields null, not
            // an empty list.
            return payload?.Select(service => new ServiceIdentifier(service, _serviceLayer)).ToList();
        }

        public async Task<bool> IsServiceSupportedAsync(ServiceIdentifier serviceIdentifier, CancellationToken cancellationToken)
        {
            var allSupportedServices = await GetAllSupportedServicesAsync(cancellationToken).ConfigureAwait(false);
            // Throws NullReferenceException when the reply had no payload.
            return allSupportedServices.Contains(serviceIdentifier);
        }
    }
}
