/*
 * Forwards to TransportLayerExtensions, so that the session managers and factories can take the
 * probes as a dependency.
 */
namespace Ixdalin.Net.Amc.Communications.Extensions;

using Ixdalin.Net.Amc.Communications.Layers.Transport;

internal sealed class TransportLayerExtensionsWrapper : ITransportLayerExtensionsWrapper
{
    public Task<bool> IsSmartSecSupportedAsync(ITransportLayer transportLayer, CancellationToken cancellationToken)
    {
        return transportLayer.IsSmartSecSupportedAsync(cancellationToken);
    }
}
