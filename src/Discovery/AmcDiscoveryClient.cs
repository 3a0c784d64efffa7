/*
 * Discovers AMC devices: sends a discovery request through the discovery layer once every
 * DefaultTimeIntervals.DiscoveryPacketInterval until cancelled, and publishes each reply as a
 * DiscoveredAmcDevice.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Reactive.Linq;
using Ixdalin.Net.Amc.Communications.Layers.Discovery;

namespace Ixdalin.Net.Amc.Communications.Discovery;

internal sealed class AmcDiscoveryClient : IAmcDiscoveryClient
{
    private readonly IAmcDiscoveryLayer _discoveryLayer;
    private readonly IDiscoveredAmcDeviceBuilder _discoveredAmcDeviceBuilder;

    public AmcDiscoveryClient(IAmcDiscoveryLayer discoveryLayer, IDiscoveredAmcDeviceBuilder discoveredAmcDeviceBuilder)
    {
        _discoveryLayer = discoveryLayer ?? throw new ArgumentNullException(nameof(discoveryLayer));
        _discoveredAmcDeviceBuilder = discoveredAmcDeviceBuilder ?? throw new ArgumentNullException(nameof(discoveredAmcDeviceBuilder));
    }

    public IObservable<DiscoveredAmcDevice> WhenAmcDiscovered =>
        _discoveryLayer.WhenPacketReceived.Select(result => _discoveredAmcDeviceBuilder.Build(result.SourceAddress, result.DiscoveryPacket));

    public async Task DiscoverAmcAsync(CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            throw new ArgumentException("The cancellation token is already cancelled.", nameof(cancellationToken));
        }

        // The serializer writes the password field, so the request carries an empty one.
        var request = new DiscoveryPacket(
            DiscoveryOperation.DiscoveryRequest,
            DiscoveryPacket.DefaultClassName,
            DiscoveryPacketFlags.CapabilityFlags,
            new PhysicalAddress(new byte[6]),
            string.Empty,
            string.Empty,
            IPAddress.Any,
            IPAddress.Any,
            IPAddress.Any,
            0,
            string.Empty);

        while (true)
        {
            await _discoveryLayer.SendAsync(request, cancellationToken).ConfigureAwait(false);
            await Task.Delay(DefaultTimeIntervals.DiscoveryPacketInterval, cancellationToken).ConfigureAwait(false);
        }
    }
}
