/*
 * Changes a device's network settings over a multiplex layer using the NetworkConfiguration
 * service. The settings are serialized and sent as one request, which is resent until a reply on
 * the same service arrives. A single byte 0 in the reply means the device accepted the settings.
 * Any other reply raises DeviceOperationFailedException, which carries the first byte.
 */
using System.Reactive.Linq;
using Ixdalin.Net.Amc.Communications.Exceptions;
using Ixdalin.Net.Amc.Communications.Extensions;
using Ixdalin.Net.Amc.Communications.Layers.Multiplex;
using Ixdalin.Net.Amc.Communications.ServiceInventory;

namespace Ixdalin.Net.Amc.Communications.NetworkConfiguration;

/// <inheritdoc/>
internal sealed class NetworkConfigurationClient : INetworkConfigurationClient
{
	/// <summary>
	/// The status byte the device returns when it accepts the settings.
	/// </summary>
	private const byte _success = 0;
	private readonly IMultiplexLayer _multiplexLayer;
	private readonly INetworkSettingsSerializer _networkSettingsSerializer;

	/// <summary>
	/// Constructor.
	/// </summary>
	/// <param name="multiplexLayer"><see cref="IMultiplexLayer"/> on which to run the client.</param>
	/// <param name="networkSettingsSerializer"><see cref="INetworkSettingsSerializer"/> for serialization of
	/// <see cref="NetworkSettings"/>.</param>
	/// <exception cref="ArgumentNullException"><paramref name="multiplexLayer"/> or
	/// <paramref name="networkSettingsSerializer"/> is null.</exception>
	public NetworkConfigurationClient(IMultiplexLayer multiplexLayer, INetworkSettingsSerializer networkSettingsSerializer)
	{
		_multiplexLayer = multiplexLayer ?? throw new ArgumentNullException(nameof(multiplexLayer));
		_networkSettingsSerializer = networkSettingsSerializer ?? throw new ArgumentNullException(nameof(networkSettingsSerializer));
	}

	/// <inheritdoc/>
	public async Task ChangeNetworkSettingsAsync(NetworkSettings settings, CancellationToken cancellationToken = default)
	{
		if (settings == null)
		{
			throw new ArgumentNullException(nameof(settings));
		}

		var networkConfigurationService = ServiceIdentifier.NetworkConfiguration;
		// Filtering on the service keeps replies for other services, such as inventory, from
		// completing this request.
		var responseWatcher = _multiplexLayer.WhenPacketReceived.Where(packet =>
			packet.Service == networkConfigurationService);

		var newNetworkSettings = _networkSettingsSerializer.Serialize(settings);
		var request = new MultiplexPacket(networkConfigurationService, newNetworkSettings);
		var response = await _multiplexLayer.ResendUntilReplyAvailableAsync(request, responseWatcher, cancellationToken)
			.ConfigureAwait(false);

		// An empty reply carries no status code to report.
		if (response.Payload is not { Length: > 0 })
		{
			throw new DeviceOperationFailedException("Network settings not accepted by device.");
		}

		// Example: payload {0} passes. Payload {3} throws with code 3. Payload {0, 1} also throws,
		// reporting 0, because the length must be exactly 1.
		if (response.Payload!.Length != 1 || response.Payload[0] != _success)
		{
			throw new DeviceOperationFailedException("Network settings not accepted by device.", response.Payload[0]);
		}
	}
}
