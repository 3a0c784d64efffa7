/*
 * Creates firmware client sessions. A session holds the device's capability client and, on the
 * device's shared UDP session, its HSC client (which takes the master key from the given provider
 * when it finds an HSC session); access sessions are opened per call, plain or over DTLS as the
 * device supports, with the given device communication key provider.
 */
using System.Net;
using Ixdalin.Net.Amc.Communications.AccessManagement;
using Ixdalin.Net.Amc.Communications.DeviceManagement;
using Ixdalin.Net.Amc.Communications.Extensions;
using Ixdalin.Net.Amc.Communications.HostSecure;
using Ixdalin.Net.Amc.Communications.Layers.Transport.Dtls;
using Ixdalin.Net.Amc.Communications.Layers.Transport.Udp;
using Ixdalin.Net.Amc.Communications.Logger;
using Ixdalin.Net.Amc.Communications.ServiceInventory;
using Ixdalin.Net.Amc.Communications.SessionManagement;

namespace Ixdalin.Net.Amc.Communications.FirmwareManagement;

public sealed class FirmwareClientFactory : IFirmwareClientFactory
{
    private readonly IAmcLogger _amcLogger;
    private readonly IHostSecureMasterKeyProvider _masterKeyProvider;
    private readonly ISessionManager<IUdpTransportLayer> _udpSessionManager;
    private readonly ISessionManager<IDtlsTransportLayer> _dtlsSessionManager;
    private readonly ITransportLayerExtensionsWrapper _transportLayerExtensionsWrapper;
    private readonly IServiceInventoryClientFactory _serviceInventoryClientFactory;
    private readonly IDeviceCapabilityClientFactory _deviceCapabilityClientFactory;

    /// <summary>
    /// Passes a NullAmcLogger to the full constructor, so a factory made this way writes no log
    /// output.
    /// </summary>
    public FirmwareClientFactory(IDeviceCommunicationKeyProvider deviceCommunicationKeyProvider, IHostSecureMasterKeyProvider masterKeyProvider)
        : this(new NullAmcLogger(), deviceCommunicationKeyProvider, masterKeyProvider)
    {
    }

    /// <summary>
    /// Each factory builds its own wrapper and inventory factory, but takes the UDP session manager
    /// from UdpSessionManager.GetDefaultInstance and the DTLS one from
    /// DtlsSessionManager.GetInstance.
    /// </summary>
    public FirmwareClientFactory(IAmcLogger amcLogger, IDeviceCommunicationKeyProvider deviceCommunicationKeyProvider, IHostSecureMasterKeyProvider masterKeyProvider)
    {
        _amcLogger = amcLogger ?? throw new ArgumentNullException(nameof(amcLogger));
        _masterKeyProvider = masterKeyProvider ?? throw new ArgumentNullException(nameof(masterKeyProvider));
        _udpSessionManager = UdpSessionManager.GetDefaultInstance();
        _transportLayerExtensionsWrapper = new TransportLayerExtensionsWrapper();
        _serviceInventoryClientFactory = new ServiceInventoryClientFactory();
        // The DTLS session manager is given the same wrapper, inventory factory and UDP session
        // manager that the access client factory gets later, so plain and DTLS access sessions go
        // through the same managers.
        _dtlsSessionManager = DtlsSessionManager.GetInstance(
            _transportLayerExtensionsWrapper,
            _serviceInventoryClientFactory,
            _udpSessionManager,
            new DtlsTransportLayerFactory(deviceCommunicationKeyProvider, new KeyHandlingAdapter()));
        _deviceCapabilityClientFactory = new DeviceCapabilityClientFactory(amcLogger);
    }

    public async Task<IClientSession<IFirmwareClient>> CreateClientSessionAsync(EndPoint endpoint, CancellationToken cancellationToken = default)
    {
        // This check runs outside the try, so an invalid endpoint throws before anything is opened
        // and without the error log below.
        endpoint.ThrowIfInvalid();
        // Both start as null so that the catch block disposes only what was actually opened.
        IClientSession<IDeviceCapabilityClient> deviceCapabilitySession = null;
        IUdpTransportLayer udpTransportLayer = null;
        try
        {
            _amcLogger.LogDebug(endpoint, Direction.None, "Creating firmware client session...");
            // The capability session is opened before the UDP session. If getting the UDP session
            // fails, the catch block still disposes the capability session.
            deviceCapabilitySession = await _deviceCapabilityClientFactory.CreateClientSessionAsync(endpoint, cancellationToken).ConfigureAwait(false);
            udpTransportLayer = await _udpSessionManager.GetOrCreateSessionAsync(endpoint, cancellationToken).ConfigureAwait(false);
            var accessClientFactory = new AccessClientFactory(_transportLayerExtensionsWrapper, _serviceInventoryClientFactory, _udpSessionManager, _dtlsSessionManager);
            // The HostSecureClient runs on the UDP transport layer obtained above. That layer is
            // disposed with this session, so the HSC client is usable only while the session
            // lives.
            var firmwareClient = new FirmwareClient(endpoint, accessClientFactory, deviceCapabilitySession.Client, new HostSecureClient(udpTransportLayer, endpoint, _masterKeyProvider));
            _amcLogger.LogDebug(endpoint, Direction.None, "Firmware client session created.");
            // The dispose callback releases the capability session and then the UDP transport
            // layer. Access sessions are not tracked here, because the firmware client opens them
            // per call.
            return new ClientSession<IFirmwareClient>(firmwareClient, () =>
            {
                deviceCapabilitySession.Dispose();
                udpTransportLayer.Dispose();
                _amcLogger.LogDebug(endpoint, Direction.None, "Firmware client session is disposed.");
            });
        }
        catch (Exception ex)
        {
            // Logs the error, disposes whatever was opened, then rethrows with the original stack
            // trace.
            _amcLogger.LogError(endpoint, Direction.None, ex, ex.Message);
            deviceCapabilitySession?.Dispose();
            udpTransportLayer?.Dispose();
            throw;
        }
    }
}
