/*
 * Opens transparent access client sessions over a DTLS transport layer, using a caller-supplied
 * device communication key provider. The constructor builds a DTLS session manager from the
 * default UDP session manager, a service inventory client factory and a DTLS transport layer
 * factory. CreateClientSessionAsync validates the endpoint, gets or creates the DTLS session under
 * a timeout and multiplexes it on the secure service layer. It then checks through the service
 * inventory that AccessControlManagement is offered before wrapping the multiplex layer in a
 * TransparentSecureAccessClient. Failures dispose any transport layer already obtained and
 * rethrow.
 */
namespace Ixdalin.Net.Amc.Communications.AccessManagement
{
using System;
using System.Threading;
using System.Threading.Tasks;

using Ixdalin.Net.Amc.Communications.Extensions;
using Ixdalin.Net.Amc.Communications.Layers.Multiplex;
using Ixdalin.Net.Amc.Communications.Layers.Transport.Dtls;
using Ixdalin.Net.Amc.Communications.Logger;
using Ixdalin.Net.Amc.Communications.ServiceInventory;
using Ixdalin.Net.Amc.Communications.SessionManagement;

/// <summary>
/// This class provides the TransparentSecureAccessClient.
/// </summary>
public sealed class TransparentSecureAccessClientFactory : ITransparentSecureAccessClientFactory
    {
        private readonly IAmcLogger _amcLogger;
        private readonly ISessionManager<IDtlsTransportLayer> _dtlsSessionManager;
        private readonly IServiceInventoryClientFactory _serviceInventoryClientFactory;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="deviceCommunicationKeyProvider">The DeviceCommunictionKeyProvider is used to create secure access client</param>
        public TransparentSecureAccessClientFactory(IDeviceCommunicationKeyProvider deviceCommunicationKeyProvider)
            : this(new NullAmcLogger(), deviceCommunicationKeyProvider)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="amcLogger">The current <see cref="IAmcLogger"/> instance.</param>
        /// <param name="deviceCommunicationKeyProvider">The DeviceCommunictionKeyProvider is used to create secure access client</param>
        /// <exception cref="ArgumentNullException"><paramref name="amcLogger"/> or <paramref name="deviceCommunicationKeyProvider"/> is <see langword="null"/>.</exception>
        public TransparentSecureAccessClientFactory(IAmcLogger amcLogger, IDeviceCommunicationKeyProvider deviceCommunicationKeyProvider)
        {
            this._amcLogger = amcLogger ?? throw new ArgumentNullException(nameof(amcLogger));

            // Checked explicitly because the provider is not stored; it is only passed on to the
            // DtlsTransportLayerFactory below.
            if (deviceCommunicationKeyProvider == null)
            {
                throw new ArgumentNullException(nameof(deviceCommunicationKeyProvider));
            }

            var udpSessionManager = UdpSessionManager.GetDefaultInstance();
            this._serviceInventoryClientFactory = new ServiceInventoryClientFactory();
            // The same service inventory client factory instance goes to the DTLS session manager
            // and is kept for the support check in CreateClientSessionAsync.
            this._dtlsSessionManager = DtlsSessionManager.GetInstance(
                new TransportLayerExtensionsWrapper(),
                this._serviceInventoryClientFactory,
                udpSessionManager,
                new DtlsTransportLayerFactory(deviceCommunicationKeyProvider, new KeyHandlingAdapter()));
        }

        /// <inheritdoc/>
        public async Task<IClientSession<ITransparentAccessClient>> CreateClientSessionAsync(
            System.Net.EndPoint endPoint, CancellationToken cancellationToken = default)
        {
            // Check endpoint
            endPoint.ThrowIfInvalid();

            IDtlsTransportLayer? dtlsTransportLayer = null;

            using (var linkedCancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // Caller cancellation or DefaultTimeIntervals.Timeout, whichever comes first,
                // cancels both the DTLS session setup and the service check, since both use the
                // linked token.
                linkedCancellationSource.CancelAfter(DefaultTimeIntervals.Timeout);

                try
                {
                    this._amcLogger.LogDebug(endPoint, Direction.None, "Creating secure access client session...");

                    dtlsTransportLayer = await this._dtlsSessionManager.GetOrCreateSessionAsync(endPoint, linkedCancellationSource.Token)
                        .ConfigureAwait(false);

                    // Both the service inventory query and the returned client use this one
                    // multiplex layer, on the Secure service layer over the DTLS session.
                    var secureMultiplexLayer = new MultiplexLayer(ServiceLayer.Secure, dtlsTransportLayer);

                    var serviceInventoryClient = this._serviceInventoryClientFactory.Create(secureMultiplexLayer);

                    var isSupported = await serviceInventoryClient
                        .IsServiceSupportedAsync(ServiceIdentifier.AccessControlManagement, linkedCancellationSource.Token)
                        .ConfigureAwait(false);
                    // An unsupported service becomes a NotSupportedException, so the catch below
                    // disposes the DTLS layer instead of returning a session.
                    if (!isSupported)
                    {
                        throw new NotSupportedException("The target AMC does not support AccessControlManagement service.");
                    }

                    var clientSession = new ClientSession<ITransparentAccessClient>(
                        new TransparentSecureAccessClient(secureMultiplexLayer),
                        () =>
                            {
                                // The dispose action releases the DTLS transport layer obtained
                                // above.
                                dtlsTransportLayer?.Dispose();
                                this._amcLogger.LogDebug(endPoint, Direction.None, "Secure access client session is disposed.");
                            });

                    this._amcLogger.LogDebug(endPoint, Direction.None, "Secure access client session is created.");

                    return clientSession;
                }
                catch (Exception e)
                {
                    this._amcLogger.LogError(endPoint, Direction.None, e, e.Message);

                    // Null when GetOrCreateSessionAsync failed; otherwise this also covers a
                    // failed or negative service check.
                    dtlsTransportLayer?.Dispose();
                    this._amcLogger.LogDebug(endPoint, Direction.None, "Secure access client session is disposed.");

                    // A plain throw keeps the original exception, including the
                    // NotSupportedException above, and its stack trace.
                    throw;
                }
            }
        }
    }
}
