/*
 * Finds one device: runs discovery until a reply comes from the device's MAC address (MacEndPoint)
 * or IP address (IPEndPoint), then stops. Discovery goes to the remote endpoint given here, or is
 * broadcast when there is none.
 */
using System.Net;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Ixdalin.Net.Amc.Communications.NetworkConfiguration;

namespace Ixdalin.Net.Amc.Communications.Discovery;

internal sealed class InternalAmcDiscoveryClient : IInternalAmcDiscoveryClient
{
    private readonly IAmcDiscoveryClientFactory _amcDiscoveryClientFactory;
    private readonly EndPoint _remoteAmcEndpoint;

    public InternalAmcDiscoveryClient(IAmcDiscoveryClientFactory amcDiscoveryClientFactory, EndPoint remoteAmcEndpoint = null)
    {
        _amcDiscoveryClientFactory = amcDiscoveryClientFactory ?? throw new ArgumentNullException(nameof(amcDiscoveryClientFactory));
        _remoteAmcEndpoint = remoteAmcEndpoint;
    }

    public async Task<DiscoveredAmcDevice> DiscoverAmcAsync(EndPoint endpoint, CancellationToken cancellationToken)
    {
        Func<DiscoveredAmcDevice, bool> isSought = endpoint switch
        {
            MacEndPoint macEndPoint => device => device.MacAddress.Equals(macEndPoint.MacAddress),
            IPEndPoint ipEndPoint => device => device.CurrentAddress.Equals(ipEndPoint.Address),
            null => throw new ArgumentNullException(nameof(endpoint)),
            _ => throw new ArgumentException("Only MAC and IP endpoints can be discovered.", nameof(endpoint)),
        };

        using var session = await _amcDiscoveryClientFactory.CreateClientSessionAsync(cancellationToken, _remoteAmcEndpoint).ConfigureAwait(false);
        using var discovery = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var found = session.Client.WhenAmcDiscovered.FirstAsync(isSought).ToTask(discovery.Token);
        var requests = session.Client.DiscoverAmcAsync(discovery.Token);
        try
        {
            // The requests only end by failing or by cancellation.
            await (await Task.WhenAny(found, requests).ConfigureAwait(false)).ConfigureAwait(false);
            return await found.ConfigureAwait(false);
        }
        finally
        {
            discovery.Cancel();
        }
    }
}
