namespace Ixdalin.Net.Amc.Communications.AccessManagement
{
using System.Net;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// This interface defines a factory for the transparent classic access client.
/// </summary>
public interface ITransparentClassicAccessClientFactory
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
