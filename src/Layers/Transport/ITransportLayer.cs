namespace Ixdalin.Net.Amc.Communications.Layers.Transport
{
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// This interface defines methods for transport layer.
/// </summary>
internal interface ITransportLayer : IPacketSender<byte[]>, IPacketReceiver<IReceivedResult>, IDisposable
    {
        /// <summary>
        /// Gets the ip address of host (devices which connects to the AMC).
        /// </summary>
        IPAddress? HostIpAddress { get; }

        /// <summary>
        /// Connects the transport layer.
        /// </summary>
        /// <param name="cancellationToken">The CancellationToken of this call.</param>
        Task ConnectAsync(CancellationToken cancellationToken);
    }
}
