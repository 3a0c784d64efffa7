/*
 * Exposes the transport layer that a wrapping layer holds inside it.
 */
using Ixdalin.Net.Amc.Communications.Layers.Transport;

namespace Ixdalin.Net.Amc.Communications.SessionManagement
{
    internal interface ILayerWrapper<TLayer> where TLayer : ITransportLayer
    {
        TLayer InnerLayer { get; }
    }
}
