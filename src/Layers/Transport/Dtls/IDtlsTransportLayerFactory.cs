namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Dtls
{
using System.Net;

using Ixdalin.Net.Amc.Communications.Layers.Multiplex;

/// <summary>
/// This interface defines methods that provide DTLS transport layer.
/// </summary>
internal interface IDtlsTransportLayerFactory
    {
        /// <summary>
        /// Creates DTLS transport layer.
        /// </summary>
        /// <param name="endPoint">The IPEndPoint of device.</param>
        /// <param name="multiplexLayer">The <see cref="IMultiplexLayer"/> instance to use for communication.</param>
        /// <returns>dtls transport layer</returns>
        IDtlsTransportLayer Create(EndPoint endPoint, IMultiplexLayer multiplexLayer);
    }
}
