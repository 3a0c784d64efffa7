using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Net.Amc.Communications.Layers.Transport.Udp;
using Nito.AsyncEx;

namespace Ixdalin.Net.Amc.Communications.SessionManagement
{
    /// <summary>
    /// Manages a session with a single AMC.
    /// Caches sessions according to <see cref="EndPoint"/>.
    /// </summary>
    internal sealed class UdpSessionManager : ISessionManager<IUdpTransportLayer>
    {
        /// <summary>
        /// Lazy ensures a single default instance, created on first use with the real UDP factory.
        /// </summary>
        private static readonly Lazy<UdpSessionManager> _lazyUdpSessionManager =
                new Lazy<UdpSessionManager>(CreateDefaultSessionManager);

        private readonly IUdpTransportLayerFactory _udpTransportLayerFactory;
        private readonly ConcurrentDictionary<EndPoint, AsyncLock> _locks = new ConcurrentDictionary<EndPoint, AsyncLock>();

        private readonly ConcurrentDictionary<EndPoint, CachedSession> _sessions =
                new ConcurrentDictionary<EndPoint, CachedSession>();


        private UdpSessionManager(IUdpTransportLayerFactory udpTransportLayerFactory)
        {
            _udpTransportLayerFactory = udpTransportLayerFactory ?? throw new ArgumentNullException(nameof(udpTransportLayerFactory));
        }

        /// <summary>
        /// Creates a new instance of the currently configured <see cref="UdpSessionManager"/>.
        /// </summary>
        private static UdpSessionManager CreateDefaultSessionManager()
        {
            return new UdpSessionManager(new UdpTransportLayerFactory());
        }

        public static ISessionManager<IUdpTransportLayer> GetDefaultInstance()
        {
            return _lazyUdpSessionManager.Value;
        }

        /// <summary>
        /// Creates a new instance of the <see cref="UdpSessionManager"/> with a stub <see cref="IUdpTransportLayerFactory"/> for testing.
        /// </summary>
        /// <param name="udpTransportLayerFactory">The <see cref="IUdpTransportLayerFactory"/>.</param>
        /// <returns>An instance of <see cref="ISessionManager{IUdpTransportLayer}"/>.</returns>
        public static ISessionManager<IUdpTransportLayer> CreateTestInstance(IUdpTransportLayerFactory udpTransportLayerFactory)
        {
            // Each call builds a separate manager with its own cache, apart from the default
            // instance.
            return new UdpSessionManager(udpTransportLayerFactory);
        }

        /// <summary>
        /// Returns a cached and ready for use session of type <see cref="IUdpTransportLayer"/>.
        /// </summary>
        /// <param name="endPoint">The endpoint.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public async Task<IUdpTransportLayer> GetOrCreateSessionAsync(EndPoint endPoint, CancellationToken cancellationToken)
        {
            if (endPoint == null)
            {
                throw new ArgumentNullException(nameof(endPoint));
            }

            // We only want one task per endpoint to enforce synchronous access.
            // Asynchronous access would be racey when checking for duplicate tasks.
            // We thus try to add a new entry otherwise use an existing one, i.e. GetOrAdd().
            // http://msdn.microsoft.com/en-us/library/dd997369(v=vs.110).aspx
            using (await _locks.GetOrAdd(endPoint, _ => new AsyncLock()).LockAsync(cancellationToken).ConfigureAwait(false))
            {
                // Under the endpoint lock, the lookup and the insert below cannot interleave with
                // another request for the same endpoint.
                if (_sessions.TryGetValue(endPoint, out var session))
                {
                    session.ReferenceCount++;
                    // The closure captures this session object, so cleanup affects it even after
                    // it has been replaced in the cache.
                    return new LayerWrapper(session.TransportLayer, () => CleanupSession(endPoint, session));
                }

                IUdpTransportLayer transportLayer = null;

                try
                {
                    transportLayer = _udpTransportLayerFactory.Create(endPoint);
                    // A cancelled or failed connect reaches the catch, which disposes the
                    // half-built layer and caches nothing.
                    await transportLayer.ConnectAsync(cancellationToken).ConfigureAwait(false);

                    var newSession = new CachedSession(transportLayer);

                    if (!_sessions.TryAdd(endPoint, newSession))
                    {
                        throw new InvalidOperationException("Failed to add session to session cache.");
                    }

                    return new LayerWrapper(transportLayer, () => CleanupSession(endPoint, newSession));
                }
                catch
                {
                    transportLayer?.Dispose();
                    throw;
                }
            }
        }

        /// <summary>
        /// Forces that a new session will be used for the next <see cref="GetOrCreateSessionAsync"/>.
        /// </summary>
        /// <param name="endPoint">The endpoint.</param>
        public void ForceNewSession(EndPoint endPoint)
        {
            if (endPoint == null)
            {
                throw new ArgumentNullException(nameof(endPoint));
            }

            using (_locks.GetOrAdd(endPoint, _ => new AsyncLock()).Lock())
            {
                // The removed session is not disposed here; its last wrapper disposes it.
                _sessions.TryRemove(endPoint, out var _);
            }
        }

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

            using (_locks.GetOrAdd(endPoint, _ => new AsyncLock()).Lock())
            {
                session.ReferenceCount--;
                if (session.ReferenceCount == 0)
                {
                    var kvp = new KeyValuePair<EndPoint, CachedSession>(endPoint, session);
                    // Value-matched removal leaves a replacement session for the same endpoint
                    // untouched.
                    _sessions.TryRemove(kvp);

                    // cleans the session
                    session.TransportLayer.Dispose();
                }
            }
        }

        private sealed class LayerWrapper : IUdpTransportLayer, ILayerWrapper<IUdpTransportLayer>
        {
            private readonly IUdpTransportLayer _wrappedLayer;
            private Action _disposeAction;

            public LayerWrapper(IUdpTransportLayer wrappedLayer, Action disposeAction)
            {
                _wrappedLayer = wrappedLayer ?? throw new ArgumentNullException(nameof(wrappedLayer));
                _disposeAction = disposeAction ?? throw new ArgumentNullException(nameof(disposeAction));
            }

            public IUdpTransportLayer InnerLayer => _wrappedLayer;

            public IPAddress HostIpAddress => _wrappedLayer.HostIpAddress;

            public IObservable<byte[]> WhenPacketReceived => _wrappedLayer.WhenPacketReceived;

            public void Dispose()
            {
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
                // Starts at 1 for the caller that created it.
                ReferenceCount = 1;
            }

            public int ReferenceCount { get; set; }

            // ReSharper disable once MemberCanBePrivate.Local
            public IUdpTransportLayer TransportLayer { get; }
        }
    }
}
