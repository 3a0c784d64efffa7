/*
 * Sends access packets through a multiplex layer, tagged with the AccessControlManagement service,
 * and receives only that service's packets. SendAsync serializes the packet and wraps the bytes in
 * a MultiplexPacket. WhenPacketReceived filters the multiplex stream by service and deserializes
 * each payload in full. The factory hands this client a multiplex layer built on a DTLS transport.
 */
using System;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Net.Amc.Communications.Layers.Multiplex;
using Ixdalin.Net.Amc.Communications.ServiceInventory;

namespace Ixdalin.Net.Amc.Communications.AccessManagement
{
    internal sealed class SecureAccessClient : IAccessClient, IPacketSender<IAccessPacket>, IPacketReceiver<IAccessPacket>
    {
        private readonly IMultiplexLayer _multiplexLayer;

        private readonly IAccessPacketSerializer _accessPacketSerializer;

        public IAccessPacketCreator AccessPacketCreator { get; }

        public SecureAccessClient(IMultiplexLayer multiplexLayer, IAccessPacketCreator accessPacketCreator, IAccessPacketSerializer accessPacketSerializer)
        {
            _multiplexLayer = multiplexLayer ?? throw new ArgumentNullException(nameof (multiplexLayer));
            AccessPacketCreator = accessPacketCreator ?? throw new ArgumentNullException(nameof (accessPacketCreator));
            _accessPacketSerializer = accessPacketSerializer ?? throw new ArgumentNullException(nameof (accessPacketSerializer));
        }

        public Task SendAsync(IAccessPacket accessPacket, CancellationToken cancellationToken)
        {
            if (accessPacket == null)
            {
                throw new ArgumentNullException(nameof (accessPacket));
            }

            byte[] array = _accessPacketSerializer.Serialize(accessPacket);
            // The service tag lets the receiving side route the payload; the same tag is what
            // WhenPacketReceived filters on.
            MultiplexPacket packet = new MultiplexPacket(ServiceIdentifier.AccessControlManagement, array);
            return _multiplexLayer.SendAsync(packet, cancellationToken);
        }

        public IObservable<IAccessPacket> WhenPacketReceived
        {
            get
            {
                // Packets for other services on the same multiplex layer are dropped, so only
                // AccessControlManagement payloads reach the deserializer.
                return from mp in _multiplexLayer.WhenPacketReceived.Where(ServicePredicate())
                       select _accessPacketSerializer.Deserialize(mp.Payload, 0, mp.Payload.Length);
            }
        }

        private static Func<MultiplexPacket, bool> ServicePredicate()
        {
            // Returned as a new delegate on each call to be used in the Where above.
            return (MultiplexPacket mp) => mp.Service == ServiceIdentifier.AccessControlManagement;
        }
    }
}
