using System.Net;
namespace Ixdalin.Net.Amc.Communications.SessionManagement;

using System.Collections.Concurrent;

/// <summary>
/// This class represents a Session store.
/// </summary>
/// <typeparam name="T">The session type.</typeparam>
internal sealed class SessionStore<T> : ISessionStore<T>
    where T : class
{
    #region Static

    private static readonly Lazy<SessionStore<T>> _lazyInstance;
    /// <summary>
    /// Static per closed generic type, so every SessionStore&lt;T&gt; for the same T shares one
    /// dictionary keyed by endpoint equality.
    /// </summary>
    private static readonly ConcurrentDictionary<EndPoint, SessionReference> _sessions;

    /// <summary>
    /// Initializes static members of the <see cref="SessionStore{T}"/> class.
    /// </summary>
    static SessionStore()
    {
        _lazyInstance = new Lazy<SessionStore<T>>(() => new SessionStore<T>());
        // Endpoints are matched with EndPointEqualityComparer rather than reference equality, so
        // equal addresses built separately find the same session.
        _sessions = new ConcurrentDictionary<EndPoint, SessionReference>(new EndPointEqualityComparer());
    }

    #endregion

    #region Constructors

    private SessionStore()
    {
    }

    #endregion

    #region Methods

    /// <inheritdoc />
    public int Count => _sessions.Count;

    /// <summary>
    /// Gets the store instance.
    /// </summary>
    /// <returns>The singleton instance.</returns>
    public static ISessionStore<T> GetInstance()
    {
        return _lazyInstance.Value;
    }

    /// <inheritdoc />
    public void AddSession(EndPoint endPoint, T session)
    {
        if (endPoint == null)
        {
            throw new ArgumentNullException(nameof(endPoint));
        }

        if (session == null)
        {
            throw new ArgumentNullException(nameof(session));
        }

        var newSessionReference = new SessionReference
        {
            Reference = session,
            ReferenceCount = 1,
        };

        // An endpoint already present keeps its existing session and count; the new session is
        // silently dropped.
        _ = _sessions.TryAdd(endPoint, newSessionReference);
    }

    /// <inheritdoc />
    public T GetSession(EndPoint endPoint)
    {
        if (endPoint == null)
        {
            throw new ArgumentNullException(nameof(endPoint));
        }

        _ = _sessions.TryGetValue(endPoint, out SessionReference? session);
        // Returns null when the endpoint has no session.
        return session?.Reference!;
    }

    /// <inheritdoc />
    public bool ContainsSession(EndPoint endPoint, out T session)
    {
        session = GetSession(endPoint);
        // A session stored under the endpoint is never null, since AddSession rejects null, so
        // this is true exactly when an entry exists.
        return session != default(T);
    }

    /// <inheritdoc />
    public bool ContainsSession(EndPoint endPoint)
    {
        if (endPoint == null)
        {
            throw new ArgumentNullException(nameof(endPoint));
        }

        return _sessions.ContainsKey(endPoint);
    }

    /// <inheritdoc />
    public void IncreaseSessionReferenceCount(EndPoint endPoint)
    {
        if (endPoint == null)
        {
            throw new ArgumentNullException(nameof(endPoint));
        }

        if (_sessions.TryGetValue(endPoint, out SessionReference? session))
        {
            // The lock on the session keeps concurrent callers on one endpoint from losing updates.
            lock (session)
            {
                session.ReferenceCount++;
            }
        }
    }

    /// <inheritdoc />
    public void DecreaseSessionReferenceCount(EndPoint endPoint)
    {
        if (endPoint == null)
        {
            throw new ArgumentNullException(nameof(endPoint));
        }

        // The count never goes below zero; reaching zero does not remove the entry, callers must
        // call RemoveSession.
        if (_sessions.TryGetValue(endPoint, out SessionReference? session))
        {
            lock (session)
            {
                if (session.ReferenceCount != 0)
                {
                    session.ReferenceCount--;
                }
            }
        }
    }

    /// <inheritdoc />
    public bool RemoveSession(EndPoint endPoint, out T session)
    {
        if (endPoint == null)
        {
            throw new ArgumentNullException(nameof(endPoint));
        }

        session = default!;
        // Removes the entry whatever its reference count is.
        bool result = _sessions.TryRemove(endPoint, out SessionReference? sessionReference);
        if (result)
        {
            session = sessionReference!.Reference;
        }

        return result;
    }

    /// <inheritdoc />
    public int GetSessionReferenceCount(EndPoint endPoint)
    {
        if (endPoint == null)
        {
            throw new ArgumentNullException(nameof(endPoint));
        }

        // An unknown endpoint reports a count of zero, the same as a stored session nobody holds.
        return _sessions.TryGetValue(endPoint, out SessionReference? session) ? session.ReferenceCount : 0;
    }

    #endregion

    #region Structures

    private class SessionReference
    {
        #region Properties

        /// <summary>
        /// Gets or sets the reference of the session.
        /// </summary>
        public T Reference { get; set; }

        /// <summary>
        /// Gets or sets the reference count of the session.
        /// </summary>
        /// <remarks>
        /// If the value is 0 and the connection is in the session context, the session could be closed.
        /// </remarks>
        public int ReferenceCount { get; set; }

        #endregion
    }

    #endregion
}
