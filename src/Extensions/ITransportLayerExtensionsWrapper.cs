namespace Ixdalin.Net.Amc.Communications.Extensions
{
using System.Threading;
using System.Threading.Tasks;

using Ixdalin.Net.Amc.Communications.Layers.Transport;

/// <summary>
/// Wrapper for the TransportLayer extension methods.
/// </summary>
internal interface ITransportLayerExtensionsWrapper
    {
        /// <summary>
        /// Checks whether SmartSec is supported.
        /// </summary>
        /// <param name="transportLayer">The TransportLayer.</param>
        /// <param name="cancellationToken">The token to observe.</param>
        /// <returns><see langword="true"/> if SmartSec is supported, <see langword="false"/> otherwise.</returns>
        Task<bool> IsSmartSecSupportedAsync(ITransportLayer transportLayer, CancellationToken cancellationToken);
    }
}
