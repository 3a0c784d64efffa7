/*
 * Creates a ServiceInventoryClient for the given multiplex layer and rejects null before
 * constructing it.
 */
using Ixdalin.Net.Amc.Communications.Layers.Multiplex;

namespace Ixdalin.Net.Amc.Communications.ServiceInventory;

/// <summary>
/// Implementation of <see cref="IServiceInventoryClientFactory"/>.
/// </summary>
internal sealed class ServiceInventoryClientFactory : IServiceInventoryClientFactory
{
	/// <inheritdoc/>
	public IServiceInventoryClient Create(IMultiplexLayer multiplexLayer)
	{
		if (multiplexLayer == null)
		{
			throw new ArgumentNullException(nameof(multiplexLayer));
		}

		return new ServiceInventoryClient(multiplexLayer);
	}
}
