/*
 * Gives a transport layer a UdpClient-style API. SendToAsync writes the target into the shared
 * address provider and then sends through the layer, which reads the target from there. Received
 * results are reshaped into UdpReceiveResult values.
 */
using System.Net;
using System.Net.Sockets;
using System.Reactive.Linq;
namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Udp;
internal sealed class UdpServerTransportLayerAdapter : IUdpServerTransportLayerAdapter
{
    private readonly ITargetAddressProvider _addressProvider;
    public UdpServerTransportLayerAdapter(ITransportLayer udpTransportLayer, ITargetAddressProvider addressProvider)
    {
        UdpTransportLayer = udpTransportLayer ?? throw new ArgumentNullException(nameof(udpTransportLayer));
        _addressProvider = addressProvider ?? throw new ArgumentNullException(nameof(addressProvider));
    }
    public Task SendToAsync(byte[] packet, EndPoint targetAddress, CancellationToken cancellationToken)
    {
        // The target must be set before SendAsync, because the wrapped layer sends only to the
        // provider's address. The layer reads it before its first await, so holding the provider's
        // lock until SendAsync returns keeps the receive loop from changing it in between.
        lock (_addressProvider)
        {
            _addressProvider.TargetAddress = targetAddress ?? throw new ArgumentNullException(nameof(targetAddress));
            return UdpTransportLayer.SendAsync(packet, cancellationToken);
        }
    }
    /// <summary>
    /// Each result is cast to UdpReceivedResult and its endpoint to IPEndPoint; every read of this
    /// property builds a new pipeline.
    /// </summary>
    public IObservable<UdpReceiveResult> WhenPacketReceived => UdpTransportLayer.WhenPacketReceived.Select(result => result as UdpReceivedResult)
                                                                                .Select(result =>
                                                                                    new UdpReceiveResult(result.ReceivedBytes,
                                                                                                         (IPEndPoint) result.RemoteEndPoint));
    public ITransportLayer UdpTransportLayer { get; }
    public void Dispose() => UdpTransportLayer?.Dispose();
}
