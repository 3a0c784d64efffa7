/*
 * The device partner of the transparent classic access client: raw datagrams in, and raw
 * datagrams out to the host that sent last.
 */
namespace Ixdalin.Net.Amc.Communications.AccessManagement;

public interface ITransparentClassicAccessService : IPacketSender<byte[]>, IPacketReceiver<byte[]>
{
}
