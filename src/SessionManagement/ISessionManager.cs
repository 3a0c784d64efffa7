using System.Net;
namespace Ixdalin.Net.Amc.Communications.SessionManagement;

using Ixdalin.Net.Amc.Communications.Layers.Transport;

/// <summary>
/// This interface represents an IP session manager.
/// </summary>
internal interface ISessionManager
{
    /// <summary>
    /// Gets the active transport session for a endpoint and creates a session if there is no active exists.
    /// </summary>
    /// <param name="endPoint">The session endpoint.</param>
    /// <param name="cancellationToken">The task cancellation token..</param>
    /// <returns>The active transport layer instance.</returns>
    Task<ITransportLayer> GetActiveSessionAsync(EndPoint endPoint, CancellationToken cancellationToken);

    /// <summary>
    /// Removes the active transport session.
    /// </summary>
    /// <param name="endPoint">The session endpoint to be removed.</param>
    void RemoveSession(EndPoint endPoint);

    /// <summary>
    /// Force removes the active transport session.
    /// </summary>
    /// <param name="endPoint">The session endpoint to be removed.</param>
    void ForceRemoveSession(EndPoint endPoint);
}
