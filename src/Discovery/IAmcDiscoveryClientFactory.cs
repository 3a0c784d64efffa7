namespace Ixdalin.Net.Amc.Communications.Discovery
{
using System.Net;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// This interface defines a factory for the discovery client.
/// </summary>
public interface IAmcDiscoveryClientFactory
    {
        /// <summary>
        /// Creates a <see cref="IAmcDiscoveryClient"/> instance.
        /// </summary>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <param name="remoteAmcEndpoint">Specific <see cref="EndPoint"/> for discovery.</param>
        /// <returns>The <see cref="IClientSession{IAmcDiscoveryClient}"/> instance.</returns>
        Task<IClientSession<IAmcDiscoveryClient>> CreateClientSessionAsync(CancellationToken cancellationToken = default, EndPoint? remoteAmcEndpoint = null);
    }
}
