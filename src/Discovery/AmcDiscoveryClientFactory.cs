/*
 * Creates discovery client sessions. Without a remote endpoint the session's discovery layer
 * broadcasts on every local subnetwork; with one it sends only to that endpoint. Disposing the
 * session closes the layer.
 */
using System.Net;
using Ixdalin.Net.Amc.Communications.Layers.Discovery;
using Ixdalin.Net.Amc.Communications.Layers.Transport.Socket;

namespace Ixdalin.Net.Amc.Communications.Discovery;

public sealed class AmcDiscoveryClientFactory : IAmcDiscoveryClientFactory
{
    public Task<IClientSession<IAmcDiscoveryClient>> CreateClientSessionAsync(CancellationToken cancellationToken = default, EndPoint remoteAmcEndpoint = null)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var discoveryLayer = new AmcDiscoveryLayer(new SubnetGetter(), new AmcSocketFactory(), new AmcDiscoveryPacketSerializer(), true, remoteAmcEndpoint);
        var client = new AmcDiscoveryClient(discoveryLayer, new DiscoveredAmcDeviceBuilder());
        return Task.FromResult<IClientSession<IAmcDiscoveryClient>>(new ClientSession<IAmcDiscoveryClient>(client, discoveryLayer.Dispose));
    }
}
