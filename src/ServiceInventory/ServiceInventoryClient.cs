/*
 * Asks the device behind a multiplex layer which services it offers, using the inventory service
 * of the layer (normal or secure) that the multiplex layer runs on. The request is resent until a
 * reply on the same service arrives. Each byte of the reply's payload then becomes a
 * ServiceIdentifier tagged with that layer.
 */
using System.Reactive.Linq;
using Ixdalin.Net.Amc.Communications.Extensions;
using Ixdalin.Net.Amc.Communications.Layers.Multiplex;

namespace Ixdalin.Net.Amc.Communications.ServiceInventory;

/// <summary>
/// Implementation of <see cref="IServiceInventoryClient"/>.
/// </summary>
internal sealed class ServiceInventoryClient : IServiceInventoryClient
{
	private readonly IMultiplexLayer _multiplexLayer;
	private readonly ServiceLayer _serviceLayer;

	/// <summary>
	/// Constructor.
	/// </summary>
	/// <param name="multiplexLayer"><see cref="IMultiplexLayer"/> on which to operate.</param>
	/// <exception cref="ArgumentNullException"><paramref name="multiplexLayer"/> is null.</exception>
	public ServiceInventoryClient(IMultiplexLayer multiplexLayer)
	{
		_multiplexLayer = multiplexLayer ?? throw new ArgumentNullException(nameof(multiplexLayer));
		_serviceLayer = multiplexLayer.ServiceLayer;
	}

	/// <inheritdoc/>
	public async Task<IReadOnlyCollection<ServiceIdentifier>?> GetAllSupportedServicesAsync(
		CancellationToken cancellationToken)
	{
		// Both inventory identifiers have ServiceId 0 and differ only in layer, so the layer alone
		// decides which one is asked.
		var servicesPacketIdentifier = _serviceLayer == ServiceLayer.Normal ? ServiceIdentifier.Inventory : ServiceIdentifier.SecureInventory;

		// The filter is built before sending, so a reply cannot slip past between the send and the
		// subscription.
		var responseWatcher = _multiplexLayer.WhenPacketReceived.Where(packet =>
			packet.Service == servicesPacketIdentifier);

		var request = new MultiplexPacket(servicesPacketIdentifier, null);
		var result = await _multiplexLayer.ResendUntilReplyAvailableAsync(request, responseWatcher, cancellationToken)
			.ConfigureAwait(false);
		// Example: a payload {0, 16} on the Normal layer gives Inventory and Dtls. A null payload
		// yields null rather than an empty list.
		var services = result.Payload?.Select(service => new ServiceIdentifier(service, _serviceLayer)).ToList();

		return services;
	}

	/// <inheritdoc/>
	public async Task<bool> IsServiceSupportedAsync(ServiceIdentifier serviceIdentifier,
		CancellationToken cancellationToken)
	{
		var supportedServices = await GetAllSupportedServicesAsync(cancellationToken).ConfigureAwait(false);

		// Contains uses ServiceIdentifier equality, so an identifier with the same id on the other
		// layer does not match.
		return supportedServices?.Contains(serviceIdentifier) == true;
	}
}
