/*
 * Opens key-management sessions on SmartSec devices: a DTLS session from the shared session
 * manager, the Secure multiplex layer on it, and a check that the device offers the KeyManagement
 * service before a KeyManagementClient is handed out.
 */
using Ixdalin.Net.Amc.Communications.Extensions;
using Ixdalin.Net.Amc.Communications.Layers.Multiplex;
using Ixdalin.Net.Amc.Communications.Layers.Transport.Dtls;
using Ixdalin.Net.Amc.Communications.Logger;
using Ixdalin.Net.Amc.Communications.Repositories;
using Ixdalin.Net.Amc.Communications.ServiceInventory;
using Ixdalin.Net.Amc.Communications.SessionManagement;

namespace Ixdalin.Net.Amc.Communications.KeyManagement;

/// <summary>
/// This class provides key management client sessions.
/// </summary>
public sealed class KeyManagementClientFactory : IKeyManagementClientFactory
{
    private readonly IAmcLogger _amcLogger;
    private readonly ISessionManager<IDtlsTransportLayer> _dtlsSessionManager;
    private readonly IServiceInventoryClientFactory _serviceInventoryClientFactory;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="deviceCommunicationKeyProvider">Provides the keys for the DTLS handshake.</param>
    public KeyManagementClientFactory(IDeviceCommunicationKeyProvider deviceCommunicationKeyProvider)
        : this(new NullAmcLogger(), deviceCommunicationKeyProvider)
    {
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="amcLogger">The current <see cref="IAmcLogger"/> instance.</param>
    /// <param name="deviceCommunicationKeyProvider">Provides the keys for the DTLS handshake.</param>
    public KeyManagementClientFactory(IAmcLogger amcLogger, IDeviceCommunicationKeyProvider deviceCommunicationKeyProvider)
    {
        _amcLogger = amcLogger ?? throw new ArgumentNullException(nameof(amcLogger));
        if (deviceCommunicationKeyProvider == null)
        {
            throw new ArgumentNullException(nameof(deviceCommunicationKeyProvider));
        }

        _serviceInventoryClientFactory = new ServiceInventoryClientFactory();
        _dtlsSessionManager = DtlsSessionManager.GetInstance(
            new TransportLayerExtensionsWrapper(),
            _serviceInventoryClientFactory,
            UdpSessionManager.GetDefaultInstance(),
            new DtlsTransportLayerFactory(deviceCommunicationKeyProvider, new KeyHandlingAdapter()));
    }

    /// <inheritdoc/>
    public async Task<IClientSession<IKeyManagementClient>> CreateClientSessionAsync(
        System.Net.EndPoint endPoint, CancellationToken cancellationToken = default)
    {
        endPoint.ThrowIfInvalid();

        IDtlsTransportLayer dtlsTransportLayer = null;
        using var linkedCancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        linkedCancellationSource.CancelAfter(DefaultTimeIntervals.Timeout);
        try
        {
            _amcLogger.LogDebug(endPoint, Direction.None, "Creating key management client session...");
            dtlsTransportLayer = await _dtlsSessionManager.GetOrCreateSessionAsync(endPoint, linkedCancellationSource.Token)
                .ConfigureAwait(false);

            var secureMultiplexLayer = new MultiplexLayer(ServiceLayer.Secure, dtlsTransportLayer);
            var isSupported = await _serviceInventoryClientFactory.Create(secureMultiplexLayer)
                .IsServiceSupportedAsync(ServiceIdentifier.KeyManagement, linkedCancellationSource.Token)
                .ConfigureAwait(false);
            if (!isSupported)
            {
                throw new NotSupportedException("The target AMC does not support KeyManagement service.");
            }

            // The salt the handshake stored for this endpoint is read from the shared repository.
            var client = new KeyManagementClient(
                secureMultiplexLayer,
                (DeviceKeyType)dtlsTransportLayer.GetUsedKeyType(),
                endPoint,
                AmcMetadataInMemoryRepository.GetInstance(),
                new KeyHandlingAdapter(),
                new DeviceCommunicationKeySerializer());
            var clientSession = new ClientSession<IKeyManagementClient>(
                client,
                () =>
                {
                    dtlsTransportLayer?.Dispose();
                    _amcLogger.LogDebug(endPoint, Direction.None, "Key management client session is disposed.");
                });

            _amcLogger.LogDebug(endPoint, Direction.None, "Key management client session is created.");
            return clientSession;
        }
        catch (Exception e)
        {
            _amcLogger.LogError(endPoint, Direction.None, e, e.Message);
            dtlsTransportLayer?.Dispose();
            throw;
        }
    }
}
