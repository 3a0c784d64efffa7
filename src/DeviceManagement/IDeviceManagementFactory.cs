namespace Ixdalin.Net.Amc.Communications.DeviceManagement;

/// <summary>
/// This interface represents a factory for creating device management client sessions.
/// </summary>
/// <typeparam name="TEndPoint">The end point type</typeparam>
public interface IDeviceManagementFactory<in TEndPoint>
{
    /// <summary>
    /// Creates a new device management client session.
    /// </summary>
    /// <param name="endPoint">The endpoint of the device.</param>
    /// <param name="cancellationToken">A token that signals that the task should be cancelled.</param>
    /// <returns>The device management client instance.</returns>
    Task<IClientSession<IDeviceManagementClient>> CreateClientSessionAsync(TEndPoint endPoint, CancellationToken cancellationToken = default);
}
