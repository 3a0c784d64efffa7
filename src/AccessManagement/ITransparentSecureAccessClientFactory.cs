namespace Ixdalin.Net.Amc.Communications.AccessManagement
{
using System.Net;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// This interface defines a factory for the transparent secure access client.
/// </summary>
public interface ITransparentSecureAccessClientFactory
    {
        /// <summary>
        /// Creates a client session.
        /// </summary>
        /// <param name="endPoint">The endPoint to connect.</param>
        /// <param name="cancellationToken">The token to observe.</param>
        /// <returns>A client session.</returns>
        Task<IClientSession<ITransparentAccessClient>> CreateClientSessionAsync(EndPoint endPoint, CancellationToken cancellationToken = default);
    }
}
