/*
 * A UdpClient-style view of the device's UDP server layer: received datagrams with their sender,
 * and sends to a chosen endpoint.
 */
using System.Net;
using System.Net.Sockets;

namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Udp;

internal interface IUdpServerTransportLayerAdapter : IPacketReceiver<UdpReceiveResult>, IDisposable
{
    ITransportLayer UdpTransportLayer { get; }

    Task SendToAsync(byte[] packet, EndPoint targetAddress, CancellationToken cancellationToken);
}
