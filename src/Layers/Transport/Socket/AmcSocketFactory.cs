/*
 * Creates IPv4 datagram sockets for ProtocolType.IP or ProtocolType.Udp only. An undefined enum
 * value throws InvalidEnumArgumentException, and a defined but unsupported protocol such as Tcp
 * throws ArgumentException.
 */
using System.ComponentModel;
using System.Net.Sockets;
namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Socket;
internal sealed class AmcSocketFactory : IAmcSocketFactory
{
    public IAmcSocket Create(ProtocolType protocolType)
    {
        if (!Enum.IsDefined(typeof(ProtocolType), protocolType))
        {
            throw new InvalidEnumArgumentException(nameof(protocolType), (int) protocolType, typeof(ProtocolType));
        }
        switch (protocolType)
        {
            case ProtocolType.IP:
            case ProtocolType.Udp:
                // The requested protocol type is passed through, so the IP and Udp sockets differ
                // only in that argument.
                return new AmcSocket(AddressFamily.InterNetwork, SocketType.Dgram, protocolType);
            default:
                throw new ArgumentException(
                    $"Received unsupported protocol type ('{protocolType}'), only IP/UDP is supported",
                    nameof(protocolType));
        }
    }
}
