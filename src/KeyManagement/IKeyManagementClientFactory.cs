namespace Ixdalin.Net.Amc.Communications.KeyManagement
{
using System.Net;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// This interface defines methods that provide Key Management.
/// </summary>
public interface IKeyManagementClientFactory
    {
        /// <summary>
        /// Creates <see cref="IClientSession{IKeyManagementClient}"/>.
        /// </summary>
        /// <param name="endPoint">Endpoint of target device.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>The <see cref="IClientSession{IKeyManagementClient}"/> instance.</returns>
        Task<IClientSession<IKeyManagementClient>> CreateClientSessionAsync(EndPoint endPoint, CancellationToken cancellationToken = default);
    }
}
