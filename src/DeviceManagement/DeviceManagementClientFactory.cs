/*
 * Public entry point that hands out device-management client sessions for an endpoint. The
 * constructor wires the UDP session manager, a DTLS session manager built from the key provider,
 * and the shared helpers. CreateClientSessionAsync makes a new AccessClientFactory and
 * DeviceManagementClient per call and opens no network connection itself. Disposing a session, or
 * a failure while building one, calls ForceNewSession on the DTLS and UDP managers for that
 * endpoint and logs the disposal.
 */
using Ixdalin.Net.Amc.Communications.AccessManagement;
using Ixdalin.Net.Amc.Communications.Exceptions;
using Ixdalin.Net.Amc.Communications.Extensions;
using Ixdalin.Net.Amc.Communications.Layers.Transport.Dtls;
using Ixdalin.Net.Amc.Communications.Layers.Transport.Udp;
using Ixdalin.Net.Amc.Communications.Logger;
using Ixdalin.Net.Amc.Communications.ServiceInventory;
using Ixdalin.Net.Amc.Communications.SessionManagement;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.Net.Amc.Communications.DeviceManagement
{
    

    public sealed class DeviceManagementClientFactory : IDeviceManagementClientFactory
    {
        private readonly IAmcLogger _amcLogger;

        private readonly ISessionManager<IUdpTransportLayer> _udpSessionManager;

        private readonly ISessionManager<IDtlsTransportLayer> _dtlsSessionManager;

        private readonly ITransportLayerExtensionsWrapper _transportLayerExtensionsWrapper;

        private readonly IServiceInventoryClientFactory _serviceInventoryClientFactory;

        /// <summary>
        /// Uses NullAmcLogger when no logger is given.
        /// </summary>
        public DeviceManagementClientFactory(IDeviceCommunicationKeyProvider deviceCommunicationKeyProvider)
            : this(new NullAmcLogger(), deviceCommunicationKeyProvider)
        {
        }

        public DeviceManagementClientFactory(IAmcLogger amcLogger, IDeviceCommunicationKeyProvider keyProvider)
        {
            _amcLogger = amcLogger ?? throw new ArgumentNullException(nameof (amcLogger));
            // The UDP manager comes from GetDefaultInstance, and the DTLS manager is obtained with
            // that same UDP manager, so both paths use one UDP session manager.
            _udpSessionManager = UdpSessionManager.GetDefaultInstance();
            _transportLayerExtensionsWrapper = new TransportLayerExtensionsWrapper();
            _serviceInventoryClientFactory = new ServiceInventoryClientFactory();

            // The same wrapper and inventory factory passed here are also given to each
            // AccessClientFactory built in CreateClientSessionAsync.
            _dtlsSessionManager = DtlsSessionManager.GetInstance(
                _transportLayerExtensionsWrapper,
                _serviceInventoryClientFactory,
                _udpSessionManager,
                new DtlsTransportLayerFactory(keyProvider, new KeyHandlingAdapter()));
        }

        public Task<IClientSession<IDeviceManagementClient>> CreateClientSessionAsync(EndPoint endPoint, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Endpoint validation runs first, so an invalid endpoint throws before any logging or
            // session work.
            endPoint.ThrowIfInvalid();

            using (var linkedCancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                linkedCancellationSource.CancelAfter(DefaultTimeIntervals.Timeout);
                try
                {
                    _amcLogger.LogDebug(endPoint, Direction.None, "Creating device management client session...");

                    // A new AccessClientFactory per session, but it receives this instance's
                    // shared session managers and helpers.
                    var accessClientFactory = new AccessClientFactory(_transportLayerExtensionsWrapper, _serviceInventoryClientFactory, _udpSessionManager, _dtlsSessionManager);
                    var deviceManagementClient = new DeviceManagementClient(endPoint, accessClientFactory);

                    // Disposal does not dispose transport layers directly; it asks both managers
                    // for new sessions for this endpoint, DTLS first, then UDP.
                    var clientSession = new ClientSession<IDeviceManagementClient>(deviceManagementClient, delegate
                    {
                        _dtlsSessionManager.ForceNewSession(endPoint);
                        _udpSessionManager.ForceNewSession(endPoint);
                        _amcLogger.LogDebug(endPoint, Direction.None, "Device management client session is disposed.");
                    });

                    _amcLogger.LogDebug(endPoint, Direction.None, "Device management client session created.");
                    // Everything above is synchronous, so the result is returned as an already
                    // completed task.
                    return Task.FromResult<IClientSession<IDeviceManagementClient>>(clientSession);
                }
                catch (Exception ex)
                {
                    // On failure, the error is logged and the same ForceNewSession steps as
                    // disposal run before the exception is rethrown with its stack.
                    _amcLogger.LogError(endPoint, Direction.None, ex, ex.Message);
                    _dtlsSessionManager.ForceNewSession(endPoint);
                    _udpSessionManager.ForceNewSession(endPoint);
                    _amcLogger.LogDebug(endPoint, Direction.None, "Device management client session is disposed.");
                    throw;
                }
            }
        }
    }
}
