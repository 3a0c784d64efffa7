namespace Ixdalin.Net.Amc.Communications.NetworkConfiguration;

/// <summary>
/// Implementation of the <see cref="INetworkConfigurationClientFactory"/> interface allowing to create <see cref="INetworkConfigurationClient"/> clients.
/// </summary>
public sealed class NetworkConfigurationClientFactory : INetworkConfigurationClientFactory
{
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
    /// Default constructor.
    /// </summary>
    /// <param name="deviceCommunicationKeyProvider">
    /// The <see cref="IDeviceCommunicationKeyProvider"/> used to retrieving keys for <see cref="IDtlsTransportLayer"/>.
    /// </param>
    public NetworkConfigurationClientFactory(IDeviceCommunicationKeyProvider deviceCommunicationKeyProvider)
        : this(new NullAmcLogger(), deviceCommunicationKeyProvider)
    {
    }

    /// <summary>
    /// Default constructor.
    /// </summary>
    /// <param name="amcLogger">The logger to be used to log messages.</param>
    /// <param name="keyProvider">
    /// The <see cref="IDeviceCommunicationKeyProvider"/> used to retrieving keys for <see cref="IDtlsTransportLayer"/>.
    /// </param>
    public NetworkConfigurationClientFactory(IAmcLogger amcLogger, IDeviceCommunicationKeyProvider keyProvider)
    {
        _amcLogger = amcLogger ?? throw new ArgumentNullException(nameof(amcLogger));
        if (keyProvider is null)
        {
            throw new ArgumentNullException(nameof(keyProvider));
        }

        _udpSessionManager = UdpSessionManager.GetDefaultInstance();
        _serviceInventoryClientFactory = new ServiceInventoryClientFactory();
        var transportLayersExtensionWrapper = new TransportLayerExtensionsWrapper();
        _dtlsSessionManager = DtlsSessionManager.GetInstance(
            transportLayersExtensionWrapper,
            _serviceInventoryClientFactory,
            _udpSessionManager,
            new Layers.Transport.Dtls.DtlsTransportLayerFactory(keyProvider, new KeyHandlingAdapter()));
        _networkSettingsSerializer = new NetworkSettingsSerializer();
        _subnetGetter = new SubnetGetter();
        _amcSocketFactory = new AmcSocketFactory();
        _discoveryPacketSerializer = new AmcDiscoveryPacketSerializer();
        _internalAmcDiscoveryClient = new InternalAmcDiscoveryClient(new AmcDiscoveryClientFactory());
    }

    /// <inheritdoc />
    public async Task<IClientSession<INetworkConfigurationClient>> CreateClientSessionAsync(EndPoint endPoint, CancellationToken cancellationToken = default)
    {
        endPoint.ThrowIfInvalid();
        using var linkedCancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        linkedCancellationSource.CancelAfter(DefaultTimeIntervals.Timeout);
        try
        {
            _amcLogger.LogInformation(
                endPoint,
                Direction.None,
                "Creating network configuration client session...");

            using var udpTransportLayer = await _udpSessionManager.GetOrCreateSessionAsync(endPoint, linkedCancellationSource.Token).ConfigureAwait(false);
            var deviceCapabilityClient = new SpecialDeviceCapabilityClient(endPoint, _internalAmcDiscoveryClient, new DeviceCapabilityClient(udpTransportLayer));
            var isSmartSecSupported = await deviceCapabilityClient.IsSmartSecSupportedAsync(cancellationToken).ConfigureAwait(false);
            _amcLogger.LogInformation(
                endPoint,
                Direction.None,
                $"The target AMC device has DTLS support: {isSmartSecSupported}.");

            IClientSession<INetworkConfigurationClient> result;
            if (isSmartSecSupported)
            {
                if (endPoint is MacEndPoint)
                {
                    throw new NotSupportedException("Invalid endpoint type. IP endpoint type is used for DTLS communication.");
                }

                result = await CreateSmartSecNetworkConfigurationClientAsync(endPoint, linkedCancellationSource.Token).ConfigureAwait(false);
            }
            else
            {
                result = CreateLegacyNetworkConfigurationClient(endPoint);
            }

            _amcLogger.LogInformation(
                endPoint,
                Direction.None,
                "Network configuration client session is created.");

            return result;
        }
        catch (Exception exception)
        {
            _amcLogger.LogError(
                endPoint,
                Direction.None,
                exception,
                exception.Message);

            throw;
        }
    }

    /// <summary>
    /// Creates NetworkConfiguration client for DTLS Enhanced AMC.
    /// </summary>
    private async Task<IClientSession<INetworkConfigurationClient>> CreateSmartSecNetworkConfigurationClientAsync(EndPoint endPoint, CancellationToken cancellationToken)
    {
        _amcLogger.LogDebug(
            endPoint,
            Direction.None,
            "Creating network configuration client with DTLS support...");

        IDtlsTransportLayer? dtlsTransportLayer = null;
        try
        {
            dtlsTransportLayer = await _dtlsSessionManager.GetOrCreateSessionAsync(endPoint, cancellationToken).ConfigureAwait(false);
            var secureMultiplexLayer = new MultiplexLayer(ServiceLayer.Secure, dtlsTransportLayer);
            var serviceInventoryClient = _serviceInventoryClientFactory.Create(secureMultiplexLayer);
            var supported = await serviceInventoryClient.IsServiceSupportedAsync(ServiceInventory.ServiceIdentifier.NetworkConfiguration, cancellationToken).ConfigureAwait(false);
            if (!supported)
            {
                throw new NotSupportedException("The target AMC does not support NetworkConfiguration service.");
            }

            var client = new NetworkConfigurationClient(secureMultiplexLayer, _networkSettingsSerializer);
            _amcLogger.LogDebug(
                endPoint,
                Direction.None,
                "Network configuration client with DTLS support is created.");

            return new ClientSession<INetworkConfigurationClient>(client, () =>
            {
                dtlsTransportLayer?.Dispose();
                _amcLogger.LogDebug(
                    endPoint,
                    Direction.None,
                    "Network configuration client session With DTLS support has been disposed.");
            });
        }
        catch (Exception)
        {
            dtlsTransportLayer?.Dispose();
            _amcLogger.LogDebug(
                endPoint,
                Direction.None,
                "Network configuration client session With DTLS support has been disposed.");

            throw;
        }
    }

    /// <summary>
    /// Creates legacy NetworkConfiguration client for Classic/Professional AMC devices.
    /// </summary>
    private IClientSession<INetworkConfigurationClient> CreateLegacyNetworkConfigurationClient(EndPoint endPoint)
    {
        _amcLogger.LogDebug(
            endPoint,
            Direction.None,
            "Creating Legacy network configuration client...");

        AmcDiscoveryLayer? amcDiscoveryLayer = null;
        try
        {
            var internalDiscoveryClient = new InternalAmcDiscoveryClient(new AmcDiscoveryClientFactory());
            amcDiscoveryLayer = new AmcDiscoveryLayer(
                _subnetGetter,
                _amcSocketFactory,
                _discoveryPacketSerializer,
                false);

            var client = new LegacyNetworkConfigurationClient(endPoint, internalDiscoveryClient, amcDiscoveryLayer);
            _amcLogger.LogDebug(
                endPoint,
                Direction.None,
                "Legacy network configuration client is created.");

            return new ClientSession<INetworkConfigurationClient>(client, () =>
            {
                _amcLogger.LogDebug(
                    endPoint,
                    Direction.None,
                    "Legacy network configuration client session is disposed.");
                amcDiscoveryLayer?.Dispose();
            });
        }
        catch (Exception)
        {
            _amcLogger.LogDebug(
                endPoint,
                Direction.None,
                "Legacy network configuration client session is disposed.");
            amcDiscoveryLayer?.Dispose();

            throw;
        }
    }
}
