/*
 * Passes raw byte arrays through a multiplex layer under the AccessControlManagement service.
 * Outgoing arrays are wrapped unchanged; incoming multiplex packets for that service are unwrapped
 * to their payload bytes.
 */
using System;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Net.Amc.Communications.Layers.Multiplex;
using Ixdalin.Net.Amc.Communications.ServiceInventory;

namespace Ixdalin.Net.Amc.Communications.AccessManagement
{
    internal sealed class TransparentSecureAccessClient : ITransparentAccessClient, IPacketSender<byte[]>, IPacketReceiver<byte[]>
    {
        private readonly IMultiplexLayer _multiplexLayer;

        public TransparentSecureAccessClient(IMultiplexLayer multiplexLayer)
        {
            _multiplexLayer = multiplexLayer ?? throw new ArgumentNullException(nameof (multiplexLayer));
        }

        public Task SendAsync(byte[] datagram, CancellationToken cancellationToken)
        {
            if (datagram == null)
            {
                throw new ArgumentNullException(nameof (datagram));
            }

            // A null or empty datagram throws before a MultiplexPacket is built.
            if (datagram.Length == 0)
            {
                throw new ArgumentException("The given datagram is empty", "datagram");
            }

            // The datagram is used as the payload as is; no access-packet serialization happens
            // here.
            MultiplexPacket packet = new MultiplexPacket(ServiceIdentifier.AccessControlManagement, datagram);
            return _multiplexLayer.SendAsync(packet, cancellationToken);
        }

        /// <summary>
        /// Packets tagged with any other service are dropped, and the payload is emitted without
        /// deserialization.
        /// </summary>
        public IObservable<byte[]> WhenPacketReceived => _multiplexLayer.WhenPacketReceived.Where(ServiceIdentifierPredicate()).Select((MultiplexPacket mp) => mp.Payload);

        private static Func<MultiplexPacket, bool> ServiceIdentifierPredicate()
        {
            return (MultiplexPacket multiplexPacket) => multiplexPacket.Service == ServiceIdentifier.AccessControlManagement;
        }
    }
}
