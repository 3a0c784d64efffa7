namespace Ixdalin.Net.Amc.Communications.AccessManagement
{
using System.Net;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// This interface defines a factory for the access client.
/// </summary>
internal interface IAccessClientFactory
    {
        /// <summary>
        /// Creates a new <see cref="IAccessClient"/> instance.
        /// </summary>
        /// <param name="endPoint">Endpoint of target.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>The <see cref="IClientSession{IAccessClient}"/> instance.</returns>
        Task<IClientSession<IAccessClient>> CreateAsync(EndPoint endPoint, CancellationToken cancellationToken);

        /// <summary>
        /// Recreates a <see cref="IAccessClient"/> instance.
        /// </summary>
        /// <param name="endPoint">Endpoint of target.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>The <see cref="IClientSession{IAccessClient}"/> instance.</returns>
        Task<IClientSession<IAccessClient>> RecreateAsync(EndPoint endPoint, CancellationToken cancellationToken);
    }
}
