/*
 * Declares a store keyed by endpoint that pairs each session with a reference count, so several
 * callers can share one session per endpoint.
 */
using System.Net;
namespace Ixdalin.Net.Amc.Communications.SessionManagement;

internal interface ISessionStore<T>
    where T : class
{
    void AddSession(EndPoint endPoint, T session);

    T GetSession(EndPoint endPoint);

    bool ContainsSession(EndPoint endPoint, out T session);

    bool ContainsSession(EndPoint endPoint);

    void IncreaseSessionReferenceCount(EndPoint endPoint);

    void DecreaseSessionReferenceCount(EndPoint endPoint);

    /// <summary>
    /// Hands back the removed session through the out parameter.
    /// </summary>
    bool RemoveSession(EndPoint endPoint, out T session);

    int GetSessionReferenceCount(EndPoint endPoint);

    int Count { get; }
}
