/*
 * Answers plain inventory queries arriving on a UDP server. Each datagram that holds a multiplex
 * packet for the normal inventory service gets a reply sent to its sender. The reply is a
 * multiplex packet listing the ids of Inventory and Dtls, and every other datagram is ignored. The
 * subscription made in the constructor stays active until Dispose.
 */
using System.Net;
using System.Net.Sockets;
using Ixdalin.Net.Amc.Communications.Extensions;
using Ixdalin.Net.Amc.Communications.Layers.Multiplex;
using Ixdalin.Net.Amc.Communications.Layers.Transport.Udp;

namespace Ixdalin.Net.Amc.Communications.ServiceInventory.Services;

/// <summary>
/// AMC Inventory services. Responds with supported services list (which is always only multiplex-layer services) over UDP.
/// </summary>
/// <remarks>
/// Because this is a standard AMC service it always responds with a service list consisting only of services which are part of the multiplex layer.
/// Any instructions trying to reach Incognito SmartSec services (which are part of the Incognito specific transport layer) will be routed to the Incognito transport layer
/// as this is the default behavior for all AMC Discovery packets (regardless of whether they are multiplex layer or Incognito specific).
/// </remarks>
internal sealed class InventoryService : IInventoryService
{
    private readonly IUdpServerTransportLayerAdapter _udpServer;
    private readonly IDisposable _subscription;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="udpServer">Transport layer.</param>
    /// <exception cref="ArgumentNullException"><paramref name="udpServer"/> is null.</exception>
    public InventoryService(IUdpServerTransportLayerAdapter udpServer)
    {
        _udpServer = udpServer ?? throw new ArgumentNullException(nameof(udpServer));

        // Subscribing here means packets are handled from construction onwards, on whatever thread
        // the observable emits.
        _subscription = _udpServer.WhenPacketReceived.Subscribe(OnPacketReceived);
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        _subscription?.Dispose();
    }

    private void OnPacketReceived(UdpReceiveResult udpReceiveResult)
    {
        // Empty datagrams are dropped before the multiplex check, and non-multiplex traffic on the
        // shared server gets no reply from this class.
        if (udpReceiveResult.Buffer.Length > 0 && MultiplexPacket.DoesBufferContainsMuxPacket(udpReceiveResult.Buffer))
        {
            var result = MultiplexPacket.Deserialize(udpReceiveResult.Buffer);

            // Only (0, Normal) is answered; any other multiplex service arriving here is ignored.
            if (result.Service != ServiceIdentifier.Inventory)
            {
                return;
            }

            // supported services are Inventory and DTLS
            var supportedServicesPacket = new byte[] { ServiceIdentifier.Inventory.ServiceId, ServiceIdentifier.Dtls.ServiceId };

            // The handler is synchronous, so it starts the send and returns before the send
            // completes.
            SendToAsync(supportedServicesPacket, udpReceiveResult.RemoteEndPoint).WaitAsync(CancellationToken.None);
        }
    }

    private Task SendToAsync(byte[] buffer, EndPoint targetAddress, CancellationToken cancellationToken = default)
    {
        if (buffer == null)
        {
            throw new ArgumentNullException(nameof(buffer));
        }

        // The target is checked first, so a bad endpoint fails before any packet is built.
        targetAddress.ThrowIfInvalid();

        // The reply is sent under the Inventory id so the asking client's filter on that service
        // matches it. Here the payload is the two bytes 0 and 16.
        var muxPacket = new MultiplexPacket(ServiceIdentifier.Inventory, buffer);
        var serializedBuffer = muxPacket.Serialize();

        return _udpServer.SendToAsync(serializedBuffer, targetAddress, cancellationToken);
    }
}
