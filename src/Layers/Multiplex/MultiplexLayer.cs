using Ixdalin.Net.Amc.Communications.Layers.Transport;
using Ixdalin.Net.Amc.Communications.ServiceInventory;
using System;
using System.ComponentModel;
using System.Reactive.Linq;

namespace Ixdalin.Net.Amc.Communications.Layers.Multiplex
{
    /// <summary>
    /// Implementation of <seealso cref="IMultiplexLayer"/> interface.
    /// </summary>
    internal sealed class MultiplexLayer : IMultiplexLayer
    {
        private readonly ITransportLayer _transportLayer;

        /// <summary>
        /// Gets the service layer to which we connect.
        /// </summary>
        public ServiceLayer ServiceLayer { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="MultiplexLayer"/> class.
        /// </summary>
        /// <param name="serviceLayer">The service layer to which this multiplexer belongs. It must be either <see cref="ServiceLayer.Normal"/> or <see cref="ServiceLayer.Secure"/></param>
        /// <param name="transportLayer">The transport layer (eg. TCP layer or UDP layer)</param>
        /// <exception cref="ArgumentNullException">transportLayer is <see langword="null"/></exception>
        /// <exception cref="InvalidEnumArgumentException">Parameter serviceLayer is not defined in <see cref="ServiceLayer"/> enumerator.</exception>
        public MultiplexLayer(ServiceLayer serviceLayer, ITransportLayer transportLayer)
        {
            if (!Enum.IsDefined(typeof(ServiceLayer), serviceLayer))
            {
                throw new InvalidEnumArgumentException(nameof(serviceLayer), (int)serviceLayer, typeof(ServiceLayer));
            }

            this.ServiceLayer = serviceLayer;
            _transportLayer = transportLayer ?? throw new ArgumentNullException(nameof(transportLayer));
        }

        /// <summary>
        /// Send a packet to the device.
        /// </summary>
        /// <param name="multiplexPacket">Multiplex packet that should be sent to the device.</param>
        /// <param name="cancellationToken">Cancellation token to cancel a async sending.</param>
        /// <exception cref="ArgumentNullException">multiplexPacket equals <see langword="null"/></exception>
        /// <exception cref="InvalidOperationException">Packet is on wrong service layer (<paramref name="multiplexPacket"/>).</exception>
        public System.Threading.Tasks.Task SendAsync(MultiplexPacket multiplexPacket, System.Threading.CancellationToken cancellationToken)
        {
            if (multiplexPacket == null)
            {
                throw new ArgumentNullException(nameof(multiplexPacket));
            }

            if (multiplexPacket.Service.ServiceLayer != this.ServiceLayer)
            {
                throw new InvalidOperationException($"Multiplex packet on wrong layer");
            }

            var serializedData = multiplexPacket.Serialize();
            return _transportLayer.SendAsync(serializedData, cancellationToken);
        }

        /// <summary>
        /// Notifies subscriber when an multiplex paket was received.
        /// </summary>
        public IObservable<MultiplexPacket> WhenPacketReceived => _transportLayer.WhenPacketReceived
            .Select<IReceivedResult, byte[]>(result => { return result.ReceivedBytes; })
            // Datagrams that are not multiplex packets or belong to the other layer are
            // dropped silently; each subscription subscribes to the transport stream anew.
            .Where(buffer => MultiplexPacket.DoesBufferContainsMuxPacket(buffer))
            .Select<byte[], MultiplexPacket>(buffer => MultiplexPacket.Deserialize(buffer))
            .Where(packet => { return packet.Service.ServiceLayer == this.ServiceLayer; });
    }
}
