namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Dtls
{
using System;

using Ixdalin.Net.Amc.Communications.Layers.Transport;

/// <summary>
/// This interface defines methods for the transport layer using dtls.
/// </summary>
internal interface IDtlsTransportLayer : ITransportLayer, IPacketSender<byte[]>, IDisposable
    {
        /// <summary>
        /// Gets the key type used.
        /// </summary>
        /// <returns>used device key type.</returns>
        DtlsKeyType GetUsedKeyType();
    }
}
