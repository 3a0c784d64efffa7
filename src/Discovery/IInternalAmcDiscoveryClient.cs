namespace Ixdalin.Net.Amc.Communications.Discovery
{
using System.Net;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// This interface defines a method to discover a single AMC at a known endpoint.
/// </summary>
internal interface IInternalAmcDiscoveryClient
    {
        /// <summary>
        /// Discovers the AMC at the given endpoint.
        /// </summary>
        /// <param name="endpoint">The <see cref="EndPoint"/> of the AMC.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>The discovered <see cref="DiscoveredAmcDevice"/>.</returns>
        Task<DiscoveredAmcDevice> DiscoverAmcAsync(EndPoint endpoint, CancellationToken cancellationToken);
    }
}
