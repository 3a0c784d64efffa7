/*
 * Answers discovery requests over a UDP server transport. WhenDiscoveryRequested runs incoming
 * packets through the serializer's validation and yields the sender endpoint of each accepted
 * request. SendDiscoveryResponseAsync turns a DiscoveryResponse into a flagged
 * DeviceDiscoveryPacket, then serializes, encrypts and sends it to the given endpoint. Both paths
 * share one serializer instance and so use the same cipher and packet layout.
 */
using System;
using System.Net;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Net.Amc.Communications.Layers.Discovery;
using Ixdalin.Net.Amc.Communications.Layers.Transport.Udp;

namespace Ixdalin.Net.Amc.Communications.Discovery;

internal class DiscoveryService: IDiscoveryService
{
    private readonly IUdpServerTransportLayerAdapter _udpServerTransportLayer;
    private readonly DiscoveryPackerSerializer _discoveryPacketSerializer;

    public DiscoveryService(IUdpServerTransportLayerAdapter layer)
    {
        _udpServerTransportLayer = layer ?? throw new ArgumentNullException(nameof(layer));
        _discoveryPacketSerializer = new DiscoveryPackerSerializer();
    }

    public Task SendDiscoveryResponseAsync(DiscoveryResponse response, IPEndPoint remoteEndPoint, CancellationToken cancellationToken)
    {
        if (response == null)
        {
            throw new ArgumentNullException(nameof(response));
        }

        if (remoteEndPoint == null)
        {
            throw new ArgumentNullException(nameof(remoteEndPoint));
        }

        // The arguments are checked before serializing, and the method is not async, so a null
        // response or endpoint throws at the call rather than through the returned task.
        byte[] data = _discoveryPacketSerializer.Serialize(CreateDiscoverResponsePacket(response));

        return _udpServerTransportLayer.SendToAsync(data, remoteEndPoint, cancellationToken);
    }

    /// <summary>
    /// Packets that fail validation are dropped without notice. Each read of this property builds a
    /// new filtered sequence over the same transport stream.
    /// </summary>
    public IObservable<IPEndPoint> WhenDiscoveryRequested =>
        _udpServerTransportLayer.WhenPacketReceived.Where(packet =>
            _discoveryPacketSerializer.ValidateDiscoveryPacket(packet.Buffer)).Select(packet => packet.RemoteEndPoint);

    #region Private methods

    private static DeviceDiscoveryPacket CreateDiscoverResponsePacket(DiscoveryResponse response)
    {
        // Key-based security and extended data are always advertised, and the other flags follow
        // the response's booleans. For example, UseDhcp and CanChangePort set to true add those
        // two flags to the base pair.
        var flags = DiscoveryPacketFlags.SupportsKeyBasedSecurity | DiscoveryPacketFlags.HasExtendedData;

        if (response.UseGateway)
        {
            flags |= DiscoveryPacketFlags.UseGateway;
        }

        if (response.CanChangePort)
        {
            flags |= DiscoveryPacketFlags.CanChangePort;
        }

        if (response.CanSetGateway)
        {
            flags |= DiscoveryPacketFlags.CanSetGateway;
        }

        if (response.UseDhcp)
        {
            flags |= DiscoveryPacketFlags.UseDhcp;
        }


        // A response that does not use a custom key is sent as FixedKey, which the serializer
        // writes as key kind 3.
        return new DeviceDiscoveryPacket(
            DiscoveryOperation.Response,
            DiscoveryPacket.DefaultClassName,
            flags,
            response.MacAddress,
            response.SerialNo,
            response.Hostname,
            response.StaticAddress ?? IPAddress.None,
            response.GatewayAddress ?? IPAddress.None,
            response.SubnetMask ?? IPAddress.None,
            response.Port,
            response.UsesCustomKey ? DeviceKeyKind.CustomKey : DeviceKeyKind.FixedKey);
    }

    #endregion
}
