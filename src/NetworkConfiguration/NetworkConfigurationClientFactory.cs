/*
 * Builds network-configuration client sessions for an AMC device, choosing between a SmartSec path
 * over DTLS and a legacy discovery-based path. CreateClientSessionAsync first asks a capability
 * client whether the device supports SmartSec. That client is fed by discovery and, for IP end
 * points, by a short-lived UDP session, and all of this runs under one linked token bounded by the
 * default timeout. The SmartSec path opens a DTLS session, checks through the service inventory
 * that network configuration is offered, and wraps a client over a secure multiplex layer; the
 * legacy path builds its own discovery client and discovery layer. Each returned session disposes
 * the transport it was built on in its callback, and a failure while building disposes that
 * transport at once and rethrows.
 */
namespace Ixdalin.Net.Amc.Communications.NetworkConfiguration
{
    using Ixdalin.Net.Amc.Communications.Discovery;
    using Ixdalin.Net.Amc.Communications.DeviceManagement;
    using Ixdalin.Net.Amc.Communications.Extensions;
    using Ixdalin.Net.Amc.Communications.Layers.Discovery;
    using Ixdalin.Net.Amc.Communications.Layers.Multiplex;
    using Ixdalin.Net.Amc.Communications.Layers.Transport.Socket;
    using Ixdalin.Net.Amc.Communications.Layers.Transport.Dtls;
    using Ixdalin.Net.Amc.Communications.Layers.Transport.Udp;
    using Ixdalin.Net.Amc.Communications.Logger;
    using Ixdalin.Net.Amc.Communications.SessionManagement;
    using Ixdalin.Net.Amc.Communications.ServiceInventory;
    using System;
    using System.Net;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Factory that creates a network configuration client.
    /// </summary>
    public sealed class NetworkConfigurationClientFactory : INetworkConfigurationClientFactory
    {
        /// <summary>
        /// These collaborators are created in the constructors and shared by every session this
        /// factory builds.
        /// </summary>
        private readonly IAmcLogger _amcLogger;
        private readonly ISessionManager<IUdpTransportLayer> _udpSessionManager;
        private readonly ISessionManager<IDtlsTransportLayer> _dtlsSessionManager;
        private readonly IServiceInventoryClientFactory _serviceInventoryClientFactory;
        private readonly INetworkSettingsSerializer _networkSettingsSerializer;
        private readonly ISubnetGetter _subnetGetter;
        private readonly IAmcSocketFactory _amcSocketFactory;
        private readonly IAmcDiscoveryPacketSerializer _discoveryPacketSerializer;
        private readonly IInternalAmcDiscoveryClient _internalAmcDiscoveryClient;

        /// <summary>
        /// Where discovery goes; null broadcasts on every local subnetwork.
        /// </summary>
        private readonly EndPoint _remoteAmcEndpoint;

        /// <summary>
        /// Initializes a new instance of the <see cref="NetworkConfigurationClientFactory"/> class.
        /// </summary>
        /// <param name="deviceCommunicationKeyProvider">The instance of a <see cref="IDeviceCommunicationKeyProvider"/>.</param>
        public NetworkConfigurationClientFactory(IDeviceCommunicationKeyProvider deviceCommunicationKeyProvider)
            : this(new NullAmcLogger(), deviceCommunicationKeyProvider)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NetworkConfigurationClientFactory"/> class.
        /// </summary>
        /// <param name="amcLogger">The log implementation.</param>
        /// <param name="keyProvider">The instance of a <see cref="IDeviceCommunicationKeyProvider"/>.</param>
        public NetworkConfigurationClientFactory(IAmcLogger amcLogger, IDeviceCommunicationKeyProvider keyProvider)
        {
            // Validated first, so a null argument throws before any session manager or other
            // collaborator is created.
            _amcLogger = amcLogger ?? throw new ArgumentNullException(nameof(amcLogger));
            if (keyProvider == null)
            {
                throw new ArgumentNullException(nameof(keyProvider));
            }

            // Must be assigned before the DTLS session manager below, which receives this field as
            // an argument.
            _udpSessionManager = UdpSessionManager.GetDefaultInstance();
            _serviceInventoryClientFactory = new ServiceInventoryClientFactory();
            TransportLayerExtensionsWrapper transportLayerExtensionsWrapper = new TransportLayerExtensionsWrapper();
            // The DTLS sessions are built on the UDP session manager and service inventory factory
            // above; the key provider is used only here, by the DTLS transport layer factory.
            _dtlsSessionManager = DtlsSessionManager.GetInstance(
                transportLayerExtensionsWrapper,
                _serviceInventoryClientFactory,
                _udpSessionManager,
                new DtlsTransportLayerFactory(keyProvider, new KeyHandlingAdapter()));
            _networkSettingsSerializer = new NetworkSettingsSerializer();
            _subnetGetter = new SubnetGetter();
            _amcSocketFactory = new AmcSocketFactory();
            _discoveryPacketSerializer = new AmcDiscoveryPacketSerializer();
            // Discovery client with no target endpoint; the internal constructor replaces it with
            // one aimed at a single endpoint.
            _internalAmcDiscoveryClient = new InternalAmcDiscoveryClient(new AmcDiscoveryClientFactory());
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NetworkConfigurationClientFactory"/> class
        /// whose discovery goes to one endpoint instead of being broadcast.
        /// </summary>
        /// <param name="keyProvider">The instance of a <see cref="IDeviceCommunicationKeyProvider"/>.</param>
        /// <param name="remoteAmcEndpoint">The endpoint discovery is sent to.</param>
        internal NetworkConfigurationClientFactory(IDeviceCommunicationKeyProvider keyProvider, EndPoint remoteAmcEndpoint)
            : this(new NullAmcLogger(), keyProvider)
        {
            // Readonly fields may still be assigned here because this body runs after the chained
            // constructor; the discovery client built there is overwritten.
            _remoteAmcEndpoint = remoteAmcEndpoint;
            _internalAmcDiscoveryClient = new InternalAmcDiscoveryClient(new AmcDiscoveryClientFactory(), remoteAmcEndpoint);
        }

        /// <summary>
        /// Creates a network configuration client.
        /// </summary>
        /// <param name="endPoint">The remote end point.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A network configuration client session.</returns>
        public async Task<IClientSession<INetworkConfigurationClient>> CreateClientSessionAsync(EndPoint endPoint, CancellationToken cancellationToken = default(CancellationToken))
        {
            endPoint.ThrowIfInvalid();

            // The linked source cancels when the caller's token fires or the default timeout
            // elapses, and it is disposed on return, so its token governs only the work done
            // inside this method.
            using (var linkedCancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                linkedCancellationSource.CancelAfter(DefaultTimeIntervals.Timeout);
                try
                {
                    _amcLogger.LogDebug(endPoint, Direction.None, "Creating network configuration client session...");
                    // The UDP session serves only the capability check and is disposed when this
                    // block ends, whichever client is returned.
                    // A MAC end point has no UDP session; its capability comes from discovery.
                    using (IUdpTransportLayer udpTransportLayer = endPoint is MacEndPoint ? null : await _udpSessionManager.GetOrCreateSessionAsync(endPoint, linkedCancellationSource.Token).ConfigureAwait(false))
                    {
                        // Receives the shared discovery client, which the internal constructor may
                        // have aimed at one endpoint.
                        var specialDeviceCapabilityClient = new SpecialDeviceCapabilityClient(
                            endPoint,
                            _internalAmcDiscoveryClient,
                            udpTransportLayer == null ? null : new DeviceCapabilityClient(udpTransportLayer));

                        // The default timeout bounds this check as well.
                        bool isSmartSecCapable = await specialDeviceCapabilityClient.IsSmartSecSupportedAsync(linkedCancellationSource.Token).ConfigureAwait(false);
                        _amcLogger.LogInformation(endPoint, Direction.None, $"The target AMC device is SmartSec Capable: {isSmartSecCapable}.");
                        IClientSession<INetworkConfigurationClient> clientSession;
                        if (isSmartSecCapable)
                        {
                            // Only a device found not SmartSec-capable may continue with a MAC end
                            // point, on the legacy path; a capable one reached by MAC address is
                            // refused.
                            if (endPoint is MacEndPoint)
                            {
                                throw new NotSupportedException("Invalid endpoint type. IP endpoint type is used for SmartSec communication.");
                            }

                            // Passes the linked token, so DTLS setup and the service check share
                            // whatever is left of the same timeout.
                            clientSession = await this.CreateSmartSecNetworkConfigurationClientAsync(endPoint, linkedCancellationSource.Token).ConfigureAwait(false);
                        }
                        else
                        {
                            // Built synchronously; this path takes no cancellation token.
                            clientSession = this.CreateLegacyNetworkConfigurationClient(endPoint);
                        }

                        _amcLogger.LogDebug(endPoint, Direction.None, "Network configuration client session is created.");

                        return clientSession;
                    }
                }
                catch (Exception exception)
                {
                    // Every failure, including cancellation from the timeout, is logged with its
                    // message and rethrown by a bare throw, which keeps the original stack trace.
                    _amcLogger.LogError(endPoint, Direction.None, exception, exception.Message);
                    throw;
                }
            }
        }

        private async Task<IClientSession<INetworkConfigurationClient>> CreateSmartSecNetworkConfigurationClientAsync(EndPoint endPoint, CancellationToken cancellationToken)
        {
            _amcLogger.LogDebug(endPoint, Direction.None, "Creating SmartSec network configuration client...");
            // Declared outside the try so the catch can dispose a session opened before a later
            // step failed; it stays null if opening the session itself threw.
            IDtlsTransportLayer dtlsTransportLayer = null;
            try
            {
                dtlsTransportLayer = await _dtlsSessionManager.GetOrCreateSessionAsync(endPoint, cancellationToken).ConfigureAwait(false);
                // The service inventory query and all network configuration traffic go over this
                // secure multiplex layer on the DTLS session.
                var secureMultiplexLayer = new MultiplexLayer(ServiceLayer.Secure, dtlsTransportLayer);
                IServiceInventoryClient serviceInventoryClient = _serviceInventoryClientFactory.Create(secureMultiplexLayer);
                bool isNetworkConfigurationSupported = await serviceInventoryClient.IsServiceSupportedAsync(ServiceIdentifier.NetworkConfiguration, cancellationToken).ConfigureAwait(false);
                if (!isNetworkConfigurationSupported)
                {
                    // Thrown inside the try, so the catch disposes the DTLS session opened above
                    // before the exception leaves.
                    throw new NotSupportedException($"The target AMC does not support {nameof(ServiceIdentifier.NetworkConfiguration)} service.");
                }

                var networkConfigurationClient = new NetworkConfigurationClient(secureMultiplexLayer, _networkSettingsSerializer);

                _amcLogger.LogDebug(endPoint, Direction.None, "SmartSec network configuration client is created.");

                // After success the session's dispose callback owns the DTLS layer, so the caller
                // must dispose the session to release it.
                return new ClientSession<INetworkConfigurationClient>(
                    networkConfigurationClient,
                    () =>
                    {
                        dtlsTransportLayer?.Dispose();

                        _amcLogger.LogDebug(endPoint, Direction.None, "SmartSec network configuration client session is disposed.");
                    });
            }
            catch (Exception)
            {
                // Reached only on failure, when no session exists to take ownership of the layer.
                dtlsTransportLayer?.Dispose();
                _amcLogger.LogDebug(endPoint, Direction.None, "SmartSec network configuration client session is disposed.");
                throw;
            }
        }

        private IClientSession<INetworkConfigurationClient> CreateLegacyNetworkConfigurationClient(EndPoint endPoint)
        {
            _amcLogger.LogDebug(endPoint, Direction.None, "Creating Legacy network configuration client...");
            IAmcDiscoveryLayer amcDiscoveryLayer = null;
            try
            {
                // A fresh discovery client built with the stored endpoint, which is null unless
                // the internal constructor set it.
                var amcDiscoveryClient = new InternalAmcDiscoveryClient(new AmcDiscoveryClientFactory(), _remoteAmcEndpoint);
                // Built over the shared subnet getter, socket factory and packet serializer and
                // aimed at the same endpoint; it is the disposable this path tracks for cleanup.
                amcDiscoveryLayer = new AmcDiscoveryLayer(_subnetGetter, _amcSocketFactory, _discoveryPacketSerializer, false, _remoteAmcEndpoint);
                var networkConfigurationClient = new LegacyNetworkConfigurationClient(endPoint, amcDiscoveryClient, amcDiscoveryLayer);

                _amcLogger.LogDebug(endPoint, Direction.None, "Legacy network configuration client is created.");

                return new ClientSession<INetworkConfigurationClient>(
                    networkConfigurationClient,
                    () =>
                    {
                        // Logs before disposing, the reverse of the order used in the SmartSec
                        // callback.
                        _amcLogger.LogDebug(endPoint, Direction.None, "Legacy network configuration client session is disposed.");
                        amcDiscoveryLayer?.Dispose();
                    });
            }
            catch (Exception)
            {
                _amcLogger.LogDebug(endPoint, Direction.None, "Legacy network configuration client session is disposed.");
                // Still null if the discovery layer constructor itself threw, in which case
                // nothing is released.
                amcDiscoveryLayer?.Dispose();
                throw;
            }
        }
    }
}
