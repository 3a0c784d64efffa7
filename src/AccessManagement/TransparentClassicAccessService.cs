/*
 * Raw datagrams over the device's UDP socket, without SmartSec. The server layer sends to the
 * sender of the last datagram it received.
 */
using System.Reactive.Linq;
using Ixdalin.Net.Amc.Communications.Layers.Transport.Udp;

namespace Ixdalin.Net.Amc.Communications.AccessManagement;

internal sealed class TransparentClassicAccessService : ITransparentClassicAccessService
{
    private readonly IUdpServerTransportLayerAdapter _udpServer;

    public TransparentClassicAccessService(IUdpServerTransportLayerAdapter udpServer)
    {
        _udpServer = udpServer ?? throw new ArgumentNullException(nameof(udpServer));
    }

    public IObservable<byte[]> WhenPacketReceived => _udpServer.WhenPacketReceived.Select(result => result.Buffer);

    public Task SendAsync(byte[] packet, CancellationToken cancellationToken)
    {
        return _udpServer.UdpTransportLayer.SendAsync(packet, cancellationToken);
    }
}
