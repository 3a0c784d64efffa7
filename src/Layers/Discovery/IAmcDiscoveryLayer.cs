/*
 * Sends discovery packets to the AMC discovery port and publishes the replies.
 */
namespace Ixdalin.Net.Amc.Communications.Layers.Discovery;

internal interface IAmcDiscoveryLayer : IPacketSender<DiscoveryPacket>, IPacketReceiver<DiscoveryResult>, IDisposable
{
}
