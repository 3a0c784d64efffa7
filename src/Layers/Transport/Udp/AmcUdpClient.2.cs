#region

using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Nito.AsyncEx;

#endregion

namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Udp
{
    [ExcludeFromCodeCoverage]
    internal sealed class AmcUdpClient :
        IAmcUdpClient,
        IDisposable
    {
        // ------------------------------------------------------------------------
        [NotNull]
        private readonly UdpClient _udpClient;

        // ------------------------------------------------------------------------
        public AmcUdpClient(int port = 0)
        {
            _udpClient = new UdpClient(port);

            // Assign socket port
            var iPEndPoint = _udpClient.Client.LocalEndPoint as IPEndPoint;
            ListenerPort = iPEndPoint?.Port ?? 0;
        }

        // ------------------------------------------------------------------------
        internal int ListenerPort { get; }

        // ------------------------------------------------------------------------
        [CanBeNull]
        public IPAddress HostIpAddress
        {
            get
            {
                if (_udpClient.Client.Connected)
                {
                    return (_udpClient.Client.LocalEndPoint as IPEndPoint)?.Address;
                }

                return null;
            }
        }

        // ------------------------------------------------------------------------
        [NotNull]
        public Task ConnectAsync([NotNull] IPEndPoint endpoint, CancellationToken cancellationToken)
        {
            if (endpoint == null)
            {
                throw new ArgumentNullException(nameof(endpoint));
            }

            return Task.Run(() =>
                {
                    _udpClient.Connect(endpoint);
                },
                cancellationToken);
        }

        // ------------------------------------------------------------------------
        [NotNull]
        public Task<int> SendAsync([NotNull] byte[] datagram, CancellationToken cancellationToken)
        {
            if (datagram == null)
            {
                throw new ArgumentNullException(nameof(datagram));
            }

            return _udpClient.SendAsync(datagram, datagram.Length).WaitAsync(cancellationToken);
        }

        // ------------------------------------------------------------------------
        [NotNull]
        public Task<UdpReceiveResult> ReceiveAsync(CancellationToken cancellationToken)
        {
            return _udpClient.ReceiveAsync().WaitAsync(cancellationToken);
        }

        // ------------------------------------------------------------------------
        public void Dispose()
        {
            _udpClient?.Dispose();
        }
    }
}
