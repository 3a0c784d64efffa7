/*
 * A transparent access session with a device: raw bytes out, raw bytes back.
 */
namespace Ixdalin.Net.Amc.Communications.AccessManagement;

public interface ITransparentAccessClient : IPacketSender<byte[]>, IPacketReceiver<byte[]>
{
}
