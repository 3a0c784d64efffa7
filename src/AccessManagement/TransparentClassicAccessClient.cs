/*
 * Passes raw byte arrays over a transport layer, with no serialization and no filtering of
 * received datagrams.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Net.Amc.Communications.Layers.Transport;

namespace Ixdalin.Net.Amc.Communications.AccessManagement
{
    
    
    using Communications;
    
    using Communications.Discovery;
    
    using Layers.Transport;

    internal sealed class TransparentClassicAccessClient : ITransparentAccessClient, IPacketSender<byte[]>, IPacketReceiver<byte[]>
    {
        private readonly ITransportLayer _transportLayer;

        public TransparentClassicAccessClient(ITransportLayer transportLayer)
        {
            _transportLayer = transportLayer ?? throw new ArgumentNullException(nameof (transportLayer));
        }

        public Task SendAsync(byte[] datagram, CancellationToken cancellationToken)
        {
            if (datagram == null)
            {
                throw new ArgumentNullException(nameof (datagram));
            }

            // Empty datagrams are rejected before anything is sent, so only non-empty arrays reach
            // the transport.
            if (datagram.Length == 0)
            {
                throw new ArgumentException("The given datagram is empty", "datagram");
            }

            return _transportLayer.SendAsync(datagram, cancellationToken);
        }

        /// <summary>
        /// Unlike ClassicAccessClient, this applies no STX or key-marker filter: every received
        /// datagram's bytes are emitted.
        /// </summary>
        public IObservable<byte[]> WhenPacketReceived => System.Reactive.Linq.Observable.Select(_transportLayer.WhenPacketReceived, result => result.ReceivedBytes);
    }
}
