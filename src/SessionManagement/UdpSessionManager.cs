/*
 * Shares one connected UDP transport per remote endpoint among many callers by counting
 * references. GetOrCreateSessionAsync either reuses the cached session and raises its count, or
 * creates and connects a new transport. In both cases it hands out a LayerWrapper whose Dispose
 * runs CleanupSession once. CleanupSession lowers the count and disposes the real transport when
 * the count reaches zero. All entry points for one endpoint run under that endpoint's AsyncLock
 * from _locks, and this lock also guards the plain int ReferenceCount.
 */
using System.Collections.Concurrent;
using System.Net;
using Ixdalin.Net.Amc.Communications.Layers.Transport;
using Ixdalin.Net.Amc.Communications.Layers.Transport.Udp;
using Nito.AsyncEx;

namespace Ixdalin.Net.Amc.Communications.SessionManagement;

/// <summary>
/// Session manager, manages UDP sessions.
/// </summary>
internal sealed class UdpSessionManager : ISessionManager<IUdpTransportLayer>
{
    /// <summary>
    /// Lazy in its default thread-safety mode builds the shared instance exactly once, on the first
    /// GetDefaultInstance call, even if several threads call it at the same time.
    /// </summary>
    private static readonly Lazy<UdpSessionManager> _lazyUdpSessionManager =
        new(CreateDefaultSessionManager);

    private readonly IUdpTransportLayerFactory _udpTransportLayerFactory;
    /// <summary>
    /// Holds one lock per endpoint, created on first use and reused by every later call for that
    /// endpoint; keys compare with the EndPoint's own equality.
    /// </summary>
    private readonly ConcurrentDictionary<EndPoint, AsyncLock> _locks = new();
    /// <summary>
    /// An entry lives from a successful connect until its count drops to zero or ForceNewSession
    /// removes it.
    /// </summary>
    private readonly ConcurrentDictionary<EndPoint, CachedSession> _sessions = new();

    private UdpSessionManager(IUdpTransportLayerFactory udpTransportLayerFactory)
    {
        _udpTransportLayerFactory =
            udpTransportLayerFactory ?? throw new ArgumentNullException(nameof(udpTransportLayerFactory));
    }

    /// Creates a new instance of the currently configured <see cref="UdpSessionManager"/>.
    private static UdpSessionManager CreateDefaultSessionManager()
    {
        return new UdpSessionManager(new UdpTransportLayerFactory());
    }

    /// <summary>
    /// Returns the one and only default instance of <see cref="ISessionManager{UdpTransportLayer}"/>.
    /// </summary>
    /// <returns>Default instance of <see cref="ISessionManager{UdpTransportLayer}"/>.</returns>
    public static ISessionManager<IUdpTransportLayer> GetDefaultInstance()
    {
        return _lazyUdpSessionManager.Value;
    }

    /// <summary>
    /// Returns an instance of <see cref="ISessionManager{UdpTransportLayer}"/>.
    /// </summary>
    /// <param name="udpTransportLayerFactory">Transport layer factory to use.</param>
    /// <returns>Instance of <see cref="ISessionManager{UdpTransportLayer}"/>.</returns>
    public static ISessionManager<IUdpTransportLayer> CreateTestInstance(
        IUdpTransportLayerFactory udpTransportLayerFactory)
    {
        // Each call builds a separate manager with its own cache, apart from the default
        // instance.
        return new UdpSessionManager(udpTransportLayerFactory);
    }

    /// <inheritdoc/>
    public async Task<IUdpTransportLayer> GetOrCreateSessionAsync(EndPoint endPoint, CancellationToken cancellationToken)
    {
        if (endPoint == null)
        {
            throw new ArgumentNullException(nameof(endPoint));
        }

        var endPointLock = _locks.GetOrAdd(endPoint, static _ => new AsyncLock());

        // The lock is held across lookup, connect and add, so two concurrent callers for one
        // endpoint share one connection instead of both connecting.
        using (await endPointLock.LockAsync(cancellationToken).ConfigureAwait(false))
        {
            // Under the endpoint lock, the lookup and the insert below cannot interleave with
            // another request for the same endpoint.
            // We only want one task per endpoint to enforce synchronous access.
            // Asynchronous access would be racey when checking for duplicate tasks.
            // We thus try to add a new entry otherwise use an existing one, i.e. GetOrAdd().
            // http://msdn.microsoft.com/en-us/library/dd997369(v=vs.110).aspx
            if (_sessions.TryGetValue(endPoint, out var session))
            {
                // Raised under the endpoint lock; every wrapper handed out must be disposed once
                // to undo this increment.
                session.ReferenceCount++;

                // The closure captures this exact session object, so cleanup acts on it even if
                // the cache later holds a different session for the same endpoint.
                return new LayerWrapper(session.TransportLayer, () => CleanupSession(endPoint, session));
            }

            IUdpTransportLayer? transportLayer = null;

            try
            {
                transportLayer = _udpTransportLayerFactory.Create(endPoint);

                // A cancelled or failed connect reaches the catch, which disposes the
                // half-built layer and caches nothing.
                await transportLayer.ConnectAsync(cancellationToken).ConfigureAwait(false);

                // A new session starts with a count of 1, which stands for the wrapper returned to
                // this caller.
                var newSession = new CachedSession(transportLayer);

                if (!_sessions.TryAdd(endPoint, newSession))
                {
                    throw new InvalidOperationException("Failed to add session to session cache.");
                }

                return new LayerWrapper(transportLayer, () => CleanupSession(endPoint, newSession));
            }
            catch
            {
                // Create, connect or add may throw. The transport built so far is disposed so it
                // is not left without an owner, and the original exception is rethrown.
                transportLayer?.Dispose();

                throw;
            }
        }
    }

    /// <inheritdoc/>
    public void ForceNewSession(EndPoint endPoint)
    {
        if (endPoint == null)
        {
            throw new ArgumentNullException(nameof(endPoint));
        }

        var endPointLock = _locks.GetOrAdd(endPoint, static _ => new AsyncLock());

        // Uses the synchronous Lock, so the calling thread blocks. The entry is removed without
        // being disposed, so existing wrappers keep working. The next GetOrCreateSessionAsync
        // connects a fresh transport, while the old one is disposed when its last wrapper is.
        using (endPointLock.Lock())
        {
            _sessions.TryRemove(endPoint, out _);
        }
    }

    // The removed session is not disposed here; its last wrapper disposes it.
    private void CleanupSession(EndPoint endPoint, CachedSession session)
    {
        if (endPoint == null)
        {
            throw new ArgumentNullException(nameof(endPoint));
        }

        if (session == null)
        {
            throw new ArgumentNullException(nameof(session));
        }

        var endPointLock = _locks.GetOrAdd(endPoint, static _ => new AsyncLock());

        using (endPointLock.Lock())
        {
            session.ReferenceCount--;

            if (session.ReferenceCount == 0)
            {
                // The key-value overload removes the entry only if the endpoint still maps to this
                // session, so an older session left behind by ForceNewSession never evicts its
                // newer successor.
                _ = _sessions.TryRemove(new KeyValuePair<EndPoint, CachedSession>(endPoint, session));
                // cleans the session
                // Value-matched removal leaves a replacement session for the same endpoint
                // untouched.
                session.TransportLayer.Dispose();
            }
        }
    }

    private sealed class LayerWrapper : IUdpTransportLayer, ILayerWrapper<IUdpTransportLayer>
    {
        private readonly IUdpTransportLayer _wrappedLayer;
        private Action? _disposeAction;

        public LayerWrapper(IUdpTransportLayer wrappedLayer, Action disposeAction)
        {
            _wrappedLayer = wrappedLayer ?? throw new ArgumentNullException(nameof(wrappedLayer));
            _disposeAction = disposeAction ?? throw new ArgumentNullException(nameof(disposeAction));
        }

        /// <inheritdoc/>
        public IUdpTransportLayer InnerLayer => _wrappedLayer;

        /// <inheritdoc/>
        public IPAddress? HostIpAddress => _wrappedLayer.HostIpAddress;

        /// <inheritdoc/>
        public IObservable<IReceivedResult> WhenPacketReceived => _wrappedLayer.WhenPacketReceived;

        public void Dispose()
        {
            // Exchange clears the action atomically, so disposing one wrapper twice, or from two
            // threads at once, lowers the count only once.
            // Only the first Dispose per wrapper releases a reference; later calls do nothing.
            Interlocked.Exchange(ref _disposeAction, null)?.Invoke();
        }

        public Task ConnectAsync(CancellationToken cancellationToken)
        {
            return _wrappedLayer.ConnectAsync(cancellationToken);
        }

        public Task SendAsync(byte[] packet, CancellationToken cancellationToken)
        {
            return _wrappedLayer.SendAsync(packet, cancellationToken);
        }
    }

    private sealed class CachedSession
    {
        public CachedSession(IUdpTransportLayer transport)
        {
            TransportLayer = transport ?? throw new ArgumentNullException(nameof(transport));
            // Starts at 1 because it is only ever created on behalf of the caller that connected
            // it.
            ReferenceCount = 1;
        }

        public int ReferenceCount { get; set; }

        // ReSharper disable once MemberCanBePrivate.Local
        public IUdpTransportLayer TransportLayer { get; }
    }
}
