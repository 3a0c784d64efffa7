using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Udp
{
    /// <summary>
    ///     Wraps the UdpClient with a minimum of features needed for the AmcClient
    /// </summary>
    internal interface IAmcUdpClient : IDisposable
    {
        IPAddress HostIpAddress { get; }

        /// <summary>
        /// The endpoint is fixed here so that later sends need no address; SendAsync returns the
        /// byte count sent.
        /// </summary>
        Task ConnectAsync(IPEndPoint endpoint, CancellationToken cancellationToken);

        Task<int> SendAsync(byte[] datagram, CancellationToken cancellationToken);

        Task<UdpReceiveResult> ReceiveAsync(CancellationToken cancellationToken);
    }
}
