/*
 * Immutable pair of a received datagram's bytes and its sender; both are required, and a null for
 * either throws ArgumentNullException.
 */
using System.Net;
namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Udp;
internal sealed class UdpReceivedResult : IReceivedResult
{
    public UdpReceivedResult(byte[] receivedBytes, EndPoint remoteEndPoint)
    {
        ReceivedBytes = receivedBytes ?? throw new ArgumentNullException(nameof(receivedBytes));
        RemoteEndPoint = remoteEndPoint ?? throw new ArgumentNullException(nameof(remoteEndPoint));
    }
    public byte[] ReceivedBytes { get; }
    public EndPoint RemoteEndPoint { get; }
}
