/*
 * A client-side transport layer over UDP; the session managers and client factories ask for it.
 */
namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Udp;

internal interface IUdpTransportLayer : ITransportLayer
{
}
