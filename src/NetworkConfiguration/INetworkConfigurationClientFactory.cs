namespace Ixdalin.Net.Amc.Communications.NetworkConfiguration;

/// <summary>
/// This interface represents a factory for creating <see cref="INetworkConfigurationClient"/> instances.
/// </summary>
/// <typeparam name="TEndPoint">The endpoint under which the device can be contacted.</typeparam>
public interface INetworkConfigurationClientFactory<in TEndPoint>
{
    /// <summary>
    /// Creates a new network configuration client session.
    /// </summary>
    /// <param name="endPoint">The endpoint under which the device can be contacted.</param>
    /// <param name="cancellationToken">A token that signals that the task should be cancelled.</param>
    /// <returns>A task that represents the asynchronous operation. The task returns the client session.</returns>
    Task<IClientSession<INetworkConfigurationClient>> CreateClientSessionAsync(TEndPoint endPoint, CancellationToken cancellationToken = default);
}
