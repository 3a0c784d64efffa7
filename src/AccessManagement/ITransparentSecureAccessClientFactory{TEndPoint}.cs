namespace Ixdalin.Net.Amc.Communications.AccessManagement;

/// <summary>
/// This interface represents a factory for creating <see cref="ITransparentAccessClient"/> instances.
/// </summary>
/// <typeparam name="TEndPoint">The endpoint type.</typeparam>
public interface ITransparentSecureAccessClientFactory<in TEndPoint>
{
    /// <summary>
    /// Creates a transparent access client session.
    /// </summary>
    /// <param name="endPoint">The endpoint of the device.</param>
    /// <param name="cancellationToken">A token that signals that the task should be cancelled.</param>
    /// <returns>The transparent access client session.</returns>
    Task<IClientSession<ITransparentAccessClient>> CreateClientSessionAsync(TEndPoint endPoint, CancellationToken cancellationToken = default);
}
