namespace Ixdalin.Net.Amc.Communications.FirmwareManagement;

/// <summary>
/// This interface represents a factory for creating <see cref="IFirmwareClient"/> instances.
/// </summary>
/// <typeparam name="TEndPoint">The endpoint under which the device can be contacted.</typeparam>
public interface IFirmwareClientFactory<in TEndPoint>
{
    /// <summary>
    /// Creates a new firmware client session.
    /// </summary>
    /// <param name="endpoint">The endpoint under which the device can be contacted.</param>
    /// <param name="cancellationToken">A token that signals that the task should be cancelled.</param>
    /// <returns>A task that represents the asynchronous operation. The task returns the client session.</returns>
    Task<IClientSession<IFirmwareClient>> CreateClientSessionAsync(TEndPoint endpoint, CancellationToken cancellationToken = default);
}
