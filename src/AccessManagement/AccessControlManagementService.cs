/*
 * Access control management over the access client the stack gives it: the SDEB classic client
 * on the plain socket without SmartSec, the secure client on service 18 with it. Replies are built
 * by that client's own packet creator, so they take the form its peer expects.
 */
namespace Ixdalin.Net.Amc.Communications.AccessManagement;

internal sealed class AccessControlManagementService : IAccessControlManagementService
{
    private readonly IAccessClient _accessClient;

    public AccessControlManagementService(IAccessClient accessClient)
    {
        _accessClient = accessClient ?? throw new ArgumentNullException(nameof(accessClient));
    }

    public IObservable<IAccessPacket> WhenPacketReceived => _accessClient.WhenPacketReceived;

    public Task SendAsync(string type, string data, CancellationToken cancellationToken)
    {
        return _accessClient.SendAsync(_accessClient.AccessPacketCreator.CreatePacket(type, data), cancellationToken);
    }
}
