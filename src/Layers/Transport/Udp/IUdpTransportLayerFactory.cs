/*
 * Builds a UDP transport layer for a given network endpoint.
 */
using System.Net;

namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Udp
{
    internal interface IUdpTransportLayerFactory
    {
        IUdpTransportLayer Create(EndPoint endPoint);
    }
}
