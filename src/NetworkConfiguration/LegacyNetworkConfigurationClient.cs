/*
 * Changes a device's network settings through the discovery layer instead of a multiplex service.
 * It first discovers the device at its endpoint to learn its MAC address, serial number and legacy
 * password. It then sends one SetIpConfig discovery packet that combines these with the requested
 * settings. No reply is read, so acceptance is not confirmed here.
 */
using System.Net;
using Ixdalin.Net.Amc.Communications.Exceptions;
using Ixdalin.Net.Amc.Communications.Extensions;
using Ixdalin.Net.Amc.Communications.Layers.Discovery;
using Ixdalin.Net.Amc.Communications.Discovery;

namespace Ixdalin.Net.Amc.Communications.NetworkConfiguration;

internal sealed class LegacyNetworkConfigurationClient: INetworkConfigurationClient
{
	private readonly EndPoint _endPoint;
	private readonly IInternalAmcDiscoveryClient _amcDiscoveryClient;
	private readonly IAmcDiscoveryLayer _discoveryLayer;

	/// <summary>
	/// Represents a legacy implementation based on AMC MULTICAST algorithm
	/// instead of AMC INDY algorithm for AMCs that don't support INDY.
	/// </summary>
	public LegacyNetworkConfigurationClient(EndPoint endPoint, IInternalAmcDiscoveryClient amcDiscoveryClient, IAmcDiscoveryLayer discoveryLayer)
	{
		_endPoint = endPoint ?? throw new ArgumentNullException(nameof(endPoint));
		_amcDiscoveryClient = amcDiscoveryClient ?? throw new ArgumentNullException(nameof(amcDiscoveryClient));
		_discoveryLayer = discoveryLayer ?? throw new ArgumentNullException(nameof(discoveryLayer));
	}

	/// <inheritdoc/>
	public async Task ChangeNetworkSettingsAsync(NetworkSettings settings, CancellationToken cancellationToken = default)
	{
		if (settings == null)
		{
			throw new ArgumentNullException(nameof(settings));
		}

		// Discovery must succeed first; a null result stops the change before anything is sent.
		var discoveredAmcDevice = await _amcDiscoveryClient.DiscoverAmcAsync(_endPoint, cancellationToken).ConfigureAwait(false);
		if (discoveredAmcDevice == null)
		{
			throw new InvalidOperationException($"Unable to discover the AMC {_endPoint}.");
		}

		// The flags start empty and gain one bit for each enabled option. With UseDhcp and
		// UseGateway both true, the packet carries UseDhcp | UseGateway.
		var discoveryPacketFlags = DiscoveryPacketFlags.None;
		if (settings.UseDhcp)
		{
			discoveryPacketFlags |= DiscoveryPacketFlags.UseDhcp;
		}

		if (settings.UseGateway)
		{
			discoveryPacketFlags |= DiscoveryPacketFlags.UseGateway;
		}

		// The MAC address and serial number come from discovery, not from settings, and a missing
		// legacy key is sent as an empty string.
		var discoveryPacket = new DiscoveryPacket(DiscoveryOperation.SetIpConfig, "IXDALIN-AMC",
			discoveryPacketFlags, discoveredAmcDevice.MacAddress, discoveredAmcDevice.SerialNumber, settings.Hostname,
			settings.StaticAddress, settings.GatewayAddress, settings.SubnetMask, settings.Port,
			discoveredAmcDevice.SecurityDetail.LegacyPassword.GetKey() ?? string.Empty);

		// Only the send is awaited; this method returns once the packet has gone out.
		await _discoveryLayer.SendAsync(discoveryPacket, cancellationToken).ConfigureAwait(false);
	}
}
