using Ixdalin.Net.Amc.Communications.Extensions;
using Ixdalin.Net.Amc.Communications.Layers.Multiplex;
using Ixdalin.Net.Amc.Communications.Layers.Transport.Dtls;
using Ixdalin.Net.Amc.Communications.Layers.Transport.Udp;
using Ixdalin.Net.Amc.Communications.ServiceInventory;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Nito.AsyncEx;

namespace Ixdalin.Net.Amc.Communications.SessionManagement
{
    /// <summary>
    /// Caches and manages sessions.
    ///
    /// Manages a DTLS session with the same AMC and therefore using the same key.
    /// Responsible for preventing duplicate handshaking with the same AMC.
    ///
    /// It's not recommended to use different keys for different transmissions.
    /// Therefore this class is a singleton (per AppDomain).
    /// It's not intended to be used as a singleton with DI.
    /// </summary>
    internal sealed class DtlsSessionManager : ISessionManager<IDtlsTransportLayer>
    {
        private static readonly Lazy<DtlsSessionManager> _lazyDtlsSessionManager =
                new Lazy<DtlsSessionManager>(() => new DtlsSessionManager());

        /// <summary>
        /// The underlying transportLayerExtensionsWrapper is used to determine if a specific AMC is SmartSec capable.
        /// </summary>
        private static ITransportLayerExtensionsWrapper _transportLayerExtensionsWrapper;

        /// <summary>
        /// The service inventory client factory is used with different multiplexers, including support testing.
        /// </summary>
        private static IServiceInventoryClientFactory _serviceInventoryClientFactory;

        /// <summary>
        /// The UDP session manager.
        /// </summary>
        private static ISessionManager<IUdpTransportLayer> _udpSessionManager;

        /// <summary>
        /// The DTLS transport layer factory.
        /// </summary>
        private static IDtlsTransportLayerFactory _dtlsTransportLayerFactory;
        /// <summary>
        /// One AsyncLock per endpoint, so handshakes to different devices run in parallel while
        /// those to the same device are serialized.
        /// </summary>
        private readonly ConcurrentDictionary<EndPoint, AsyncLock> _locks = new ConcurrentDictionary<EndPoint, AsyncLock>();

        private readonly ConcurrentDictionary<EndPoint, CachedSession> _sessions =
                new ConcurrentDictionary<EndPoint, CachedSession>();

        private DtlsSessionManager()
        {
        }

        /// <summary>
        /// Creates a new instance of the <see cref="IDtlsTransportLayer"/>.
        /// </summary>
        public static ISessionManager<IDtlsTransportLayer> GetInstance(ITransportLayerExtensionsWrapper transportLayerExtensionsWrapper,
                                                                       IServiceInventoryClientFactory serviceInventoryClientFactory,
                                                                       ISessionManager<IUdpTransportLayer> udpSessionManager,
                                                                       IDtlsTransportLayerFactory dtlsTransportLayerFactory)
        {
            _transportLayerExtensionsWrapper = transportLayerExtensionsWrapper ?? throw new ArgumentNullException(nameof(transportLayerExtensionsWrapper));
            _serviceInventoryClientFactory = serviceInventoryClientFactory ?? throw new ArgumentNullException(nameof(serviceInventoryClientFactory));
            _udpSessionManager = udpSessionManager ?? throw new ArgumentNullException(nameof(udpSessionManager));
            _dtlsTransportLayerFactory = dtlsTransportLayerFactory ?? throw new ArgumentNullException(nameof(dtlsTransportLayerFactory));
            return _lazyDtlsSessionManager.Value;
        }

        /// <summary>
        /// Returns a cached and ready for use session of type <see cref="IDtlsTransportLayer"/>.
        /// </summary>
        /// <param name="endPoint">The target endpoint.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public async Task<IDtlsTransportLayer> GetOrCreateSessionAsync(EndPoint endPoint, CancellationToken cancellationToken)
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
                if (_sessions.TryGetValue(endPoint, out var session))
                {
                    session.ReferenceCount++;
                    // Each caller gets its own wrapper; disposing it lowers the shared count
                    // instead of closing the layer.
                    return new LayerWrapper(session.TransportLayer, () => CleanupSession(endPoint, session));
                }

                // Both layers start null so the catch can dispose exactly what was created before
                // a failure.
                IUdpTransportLayer udpTransportLayer = null;
                IDtlsTransportLayer dtlsTransportLayer = null;
                try
                {
                    // This takes a reference on the shared UDP session; it is returned through
                    // LowerLayer.Dispose in CleanupSession or in the catch below.
                    udpTransportLayer = await _udpSessionManager.GetOrCreateSessionAsync(endPoint, cancellationToken).ConfigureAwait(false);
                    if (!await _transportLayerExtensionsWrapper.IsSmartSecSupportedAsync(udpTransportLayer, cancellationToken).ConfigureAwait(false))
                    {
                        throw new NotSupportedException("The target AMC is not SmartSec capable.");
                    }

                    // Capability and inventory checks run over plain UDP before any DTLS handshake
                    // is attempted.
                    var normalMultiplexLayer = new MultiplexLayer(ServiceLayer.Normal, udpTransportLayer);

                    var serviceInventoryClient = _serviceInventoryClientFactory.Create(normalMultiplexLayer);
                    if (!await serviceInventoryClient.IsServiceSupportedAsync(ServiceIdentifier.Dtls, cancellationToken).ConfigureAwait(false))
                    {
                        throw new NotSupportedException("The target AMC does not support DTLS communication.");
                    }

                    dtlsTransportLayer = _dtlsTransportLayerFactory.Create(endPoint, normalMultiplexLayer);
                    await dtlsTransportLayer.ConnectAsync(cancellationToken).ConfigureAwait(false);

                    var newSession = new CachedSession(dtlsTransportLayer, udpTransportLayer);

                    // Adding can only fail if an entry appeared outside this lock, since the
                    // lookup above ran under the same lock.
                    if (!_sessions.TryAdd(endPoint, newSession))
                    {
                        throw new InvalidOperationException("Failed to add session to session cache.");
                    }

                    return new LayerWrapper(dtlsTransportLayer, () => CleanupSession(endPoint, newSession));
                }
                catch
                {
                    udpTransportLayer?.Dispose();
                    dtlsTransportLayer?.Dispose();
                    throw;
                }
            }
        }

        /// <summary>
        /// Forces that a new session will be used for the next GetOrCreateSessionAsync().
        /// </summary>
        /// <param name="endPoint">The target endpoint.</param>
        public void ForceNewSession(EndPoint endPoint)
        {
            if (endPoint == null)
            {
                throw new ArgumentNullException(nameof(endPoint));
            }

            using (_locks.GetOrAdd(endPoint, _ => new AsyncLock()).Lock())
            {
                // Removing the entry does not dispose it; wrappers still out keep using it and
                // clean it up when their count reaches zero.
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

            // The synchronous Lock blocks the calling thread, so CleanupSession must not run while
            // the same endpoint's lock is held.
            using (_locks.GetOrAdd(endPoint, _ => new AsyncLock()).Lock())
            {
                session.ReferenceCount--;
                if (session.ReferenceCount == 0)
                {
                    var kvp = new KeyValuePair<EndPoint, CachedSession>(endPoint, session);
                    // Removal matches both key and value, so a newer session cached for the
                    // endpoint after ForceNewSession is not removed.
                    _sessions.TryRemove(kvp);

                    // cleans the session
                    session.TransportLayer.Dispose();
                    // The DTLS layer is disposed before the UDP layer it runs on.
                    session.LowerLayer.Dispose();
                }
            }
        }

        private sealed class LayerWrapper : IDtlsTransportLayer, ILayerWrapper<IDtlsTransportLayer>
        {
            private readonly IDtlsTransportLayer _wrappedLayer;
            private Action _disposeAction;

            public LayerWrapper(IDtlsTransportLayer wrappedLayer, Action disposeAction)
            {
                _wrappedLayer = wrappedLayer ?? throw new ArgumentNullException(nameof(wrappedLayer));
                _disposeAction = disposeAction ?? throw new ArgumentNullException(nameof(disposeAction));
            }

            public IDtlsTransportLayer InnerLayer => _wrappedLayer;

            public DtlsKeyType GetUsedKeyType()
            {
                return _wrappedLayer.GetUsedKeyType();
            }

            public IPAddress HostIpAddress => _wrappedLayer.HostIpAddress;

            public IObservable<byte[]> WhenPacketReceived => _wrappedLayer.WhenPacketReceived;

            public void Dispose()
            {
                // Exchange with null makes Dispose idempotent and thread-safe: the count is
                // decremented only once per wrapper.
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
            public CachedSession(IDtlsTransportLayer transport, IUdpTransportLayer lowerLayer)
            {
                TransportLayer = transport ?? throw new ArgumentNullException(nameof(transport));
                LowerLayer = lowerLayer ?? throw new ArgumentNullException(nameof(lowerLayer));
                // The creator holds the first reference; each later cache hit adds one.
                ReferenceCount = 1;
            }

            public int ReferenceCount { get; set; }
            public IDtlsTransportLayer TransportLayer { get; }
            public IUdpTransportLayer LowerLayer { get; }
        }
    }
}
