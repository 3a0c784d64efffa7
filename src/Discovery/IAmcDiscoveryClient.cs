namespace Ixdalin.Net.Amc.Communications.Discovery
{
using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// This interface defines methods that are needed to DiscoverAmc on the network.
/// </summary>
public interface IAmcDiscoveryClient
{
    /// <summary>
    /// Discover AMC devices and informs the observers via WhenAmcDiscovered.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <exception cref="ArgumentException"><see cref="CancellationToken"/> is already cancelled.</exception>
    /// <exception cref="OperationCanceledException">If operation is already canceled.</exception>
    Task DiscoverAmcAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Gets observable for when the Amc Device was discovered.
    /// </summary>
    IObservable<DiscoveredAmcDevice> WhenAmcDiscovered { get; }
}
}
