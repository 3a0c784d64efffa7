using System;
using System.ComponentModel;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

using Ixdalin.Net.Amc.Communications.Extensions;
using Ixdalin.Net.Amc.Communications.ServiceInventory;
using Ixdalin.Net.Amc.Communications.Utils;
using Ixdalin.Net.Amc.Communications.Layers.Transport;

namespace Ixdalin.Net.Amc.Communications.Layers.Multiplex
{
    /// <summary>
    /// Frames outgoing packets for one service layer and filters incoming datagrams to packets of
    /// that layer only.
    /// </summary>
    internal sealed class MultiplexLayer : IMultiplexLayer
    {
        private readonly ITransportLayer _transportLayer;

        public ServiceLayer ServiceLayer { get; }

        public MultiplexLayer(ServiceLayer serviceLayer, ITransportLayer transportLayer)
        {
            if (!Enum.IsDefined(typeof(ServiceLayer), serviceLayer))
            {
                throw new InvalidEnumArgumentException(nameof(serviceLayer), (byte)serviceLayer, typeof(ServiceLayer));
            }

            ServiceLayer = serviceLayer;
            _transportLayer = transportLayer ?? throw new ArgumentNullException(nameof(transportLayer));
        }

        public Task SendAsync(MultiplexPacket multiplexPacket, CancellationToken cancellationToken)
        {
            if (multiplexPacket == null)
            {
                throw new ArgumentNullException(nameof(multiplexPacket));
            }

            // A packet for the other layer is refused, because its marker byte would be wrong for
            // this channel.
            if (multiplexPacket.Service.ServiceLayer != ServiceLayer)
            {
                throw new InvalidOperationException("Multiplex packet on wrong layer");
            }

            byte[] packetBytes = multiplexPacket.Serialize();
            return _transportLayer.SendAsync(packetBytes, cancellationToken);
        }

        public IObservable<MultiplexPacket> WhenPacketReceived
        {
            get
            {
                // Datagrams that are not multiplex packets or belong to the other layer are
                // dropped silently; each subscription subscribes to the transport stream anew.
                return _transportLayer.WhenPacketReceived
                    .Where(buffer => MultiplexPacket.DoesBufferContainsMuxPacket(buffer))
                    .Select(buffer => MultiplexPacket.Deserialize(buffer))
                    .Where(packet => packet.Service.ServiceLayer == ServiceLayer);
            }
        }
    }
}
