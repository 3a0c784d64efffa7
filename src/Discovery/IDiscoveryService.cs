/*
 * The device's discovery service: who asked for discovery, and the reply sent to them.
 */
using System.Net;

namespace Ixdalin.Net.Amc.Communications.Discovery;

public interface IDiscoveryService
{
    IObservable<IPEndPoint> WhenDiscoveryRequested { get; }

    Task SendDiscoveryResponseAsync(DiscoveryResponse response, IPEndPoint remoteEndPoint, CancellationToken cancellationToken);
}
