namespace Ixdalin.Net.Amc.Communications.KeyManagement;

/// <summary>
/// This interface represents a factory for creating key management client sessions.
/// </summary>
/// <typeparam name="TEndPoint">The end point type</typeparam>
public interface IKeyManagementClientFactory<in TEndPoint>
{
    /// <summary>
    /// Creates a new key management client session.
    /// </summary>
    /// <param name="endPoint">The endpoint of the device.</param>
    /// <param name="cancellationToken">A token that signals that the task should be cancelled.</param>
    /// <returns>The key management client instance.</returns>
    Task<IClientSession<IKeyManagementClient>> CreateClientSessionAsync(TEndPoint endPoint, CancellationToken cancellationToken = default);
}
