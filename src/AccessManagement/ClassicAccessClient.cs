/*
 * Sends serialized access packets straight over a transport layer and turns received datagrams
 * back into packets. Received datagrams are kept only when their first byte equals _stx (2) and
 * their second byte, if present, is not one of HostSecureHelper.SupportedKeyMarkers. Each datagram
 * that passes is deserialized from offset 0 over its full length.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Net.Amc.Communications.Layers.Transport;

namespace Ixdalin.Net.Amc.Communications.AccessManagement
{
    
    
    using Communications;
    
    using Layers.Transport;

    internal sealed class ClassicAccessClient : IAccessClient, IPacketSender<IAccessPacket>, IPacketReceiver<IAccessPacket>
    {
        private readonly ITransportLayer _transportLayer;

        private readonly IAccessPacketSerializer _accessPacketSerializer;

        private const byte _stx = 2;

        public IAccessPacketCreator AccessPacketCreator { get; }

        public ClassicAccessClient(ITransportLayer transportLayer, IAccessPacketCreator accessPacketCreator, IAccessPacketSerializer accessPacketSerializer)
        {
            _transportLayer = transportLayer ?? throw new ArgumentNullException(nameof (transportLayer));
            AccessPacketCreator = accessPacketCreator ?? throw new ArgumentNullException(nameof (accessPacketCreator));
            _accessPacketSerializer = accessPacketSerializer ?? throw new ArgumentNullException(nameof (accessPacketSerializer));
        }

        public Task SendAsync(IAccessPacket accessPacket, CancellationToken cancellationToken)
        {
            if (accessPacket == null)
            {
                throw new ArgumentNullException(nameof (accessPacket));
            }

            // No framing is added here: the serializer's bytes are sent as one transport datagram.
            byte[] buffer = _accessPacketSerializer.Serialize(accessPacket);
            return _transportLayer.SendAsync(buffer, cancellationToken);
        }

        public IObservable<IAccessPacket> WhenPacketReceived
        {
            get
            {
                // The pipeline is built afresh on each property read, so each caller subscribes to
                // the transport's own stream.
                return from packet in _transportLayer.WhenPacketReceived.Select(result => result.ReceivedBytes).Where(SdebPacketPredicate())
                       select _accessPacketSerializer.Deserialize(packet, 0, packet.Length);
            }
        }

        private static Func<byte[], bool> SdebPacketPredicate()
        {
            // Example: [2, x, ...] passes unless x is a key marker; a datagram whose first byte is
            // not 2, or an empty one, is dropped before deserialization.
            return packet => packet.Length >= 1 && packet[0] == _stx && NotHostSecurePacket(packet);
        }

        private static bool NotHostSecurePacket(ReadOnlySpan<byte> packet)
        {
            // A one-byte datagram has no marker byte, so it counts as not host-secure and passes.
            if (packet.Length > 1 && HostSecure.HostSecureHelper.SupportedKeyMarkers.Contains(packet[1]))
            {
                return false;
            }

            return true;
        }
    }
}
