/*
 * Builds a UdpTransportLayer with a new AmcUdpClient on a system-chosen local port; only
 * IPEndPoint arguments are accepted, and other types throw ArgumentException.
 */
using System.Net;
namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Udp;
internal sealed class UdpTransportLayerFactory : IUdpTransportLayerFactory
{
    public IUdpTransportLayer Create(EndPoint endPoint)
    {
        if (endPoint == null)
        {
            throw new ArgumentNullException(nameof(endPoint));
        }
        if (endPoint is not IPEndPoint ipEndPoint)
        {
            throw new ArgumentException("Invalid IPEndPoint type", nameof(endPoint));
        }
        return new UdpTransportLayer(ipEndPoint, new AmcUdpClient());
    }
}
