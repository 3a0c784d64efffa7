/*
 * The device's access control management: access packets the host sent, and the replies to them.
 */
namespace Ixdalin.Net.Amc.Communications.AccessManagement;

public interface IAccessControlManagementService : IPacketReceiver<IAccessPacket>
{
    Task SendAsync(string type, string data, CancellationToken cancellationToken);
}
