/*
 * Builds an access-management client session for an endpoint over one of two paths. CreateAsync
 * first gets a UDP session from the UDP session manager and asks IsSmartSecSupportedAsync about
 * it. If that returns true, it also gets a DTLS session, wraps it in a multiplex layer on
 * ServiceLayer.Secure, and checks the service inventory for AccessControlManagement before
 * returning a SecureAccessClient. Otherwise it returns a ClassicAccessClient that talks over UDP
 * directly. Each returned session disposes the transport layers it acquired, and RecreateAsync
 * calls ForceNewSession on both managers before running the same path.
 */
using Ixdalin.Net.Amc.Communications.Exceptions;
using Ixdalin.Net.Amc.Communications.Extensions;
using Ixdalin.Net.Amc.Communications.Layers.Multiplex;
using Ixdalin.Net.Amc.Communications.Layers.Transport.Dtls;
using Ixdalin.Net.Amc.Communications.Layers.Transport.Udp;
using Ixdalin.Net.Amc.Communications.ServiceInventory;
using Ixdalin.Net.Amc.Communications.SessionManagement;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.Net.Amc.Communications.AccessManagement
{
    
    internal sealed class AccessClientFactory : IAccessClientFactory
    {
        private readonly ITransportLayerExtensionsWrapper _transportLayerExtensionsWrapper;

        private readonly IServiceInventoryClientFactory _serviceInventoryClientFactory;

        private readonly ISessionManager<IUdpTransportLayer> _udpSessionManager;

        private readonly ISessionManager<IDtlsTransportLayer> _dtlsSessionManager;

        /// <summary>
        /// The four packet helpers are built once in the constructor and shared by every client
        /// this factory returns: secure clients get the access-management pair, classic clients get
        /// the Sdeb pair.
        /// </summary>
        private readonly AccessManagementPacketCreator _accessManagementPacketCreator;

        private readonly AccessManagementPacketSerializer _accessManagementPacketSerializer;

        private readonly SdebPacketCreator _sdebPacketCreator;

        private readonly SdebPacketSerializer _sdebPacketSerializer;

        public AccessClientFactory(ITransportLayerExtensionsWrapper transportLayerExtensionsWrapper,
            IServiceInventoryClientFactory serviceInventoryClientFactory,
            ISessionManager<IUdpTransportLayer> udpSessionManager,
            ISessionManager<IDtlsTransportLayer> dtlsSessionManager)
        {
            _transportLayerExtensionsWrapper = transportLayerExtensionsWrapper ?? throw new ArgumentNullException(nameof (transportLayerExtensionsWrapper));
            _serviceInventoryClientFactory = serviceInventoryClientFactory ?? throw new ArgumentNullException(nameof (serviceInventoryClientFactory));
            _udpSessionManager = udpSessionManager ?? throw new ArgumentNullException(nameof (udpSessionManager));
            _dtlsSessionManager = dtlsSessionManager ?? throw new ArgumentNullException(nameof (dtlsSessionManager));
            _accessManagementPacketCreator = new AccessManagementPacketCreator();
            _accessManagementPacketSerializer = new AccessManagementPacketSerializer();
            _sdebPacketCreator = new SdebPacketCreator();
            _sdebPacketSerializer = new SdebPacketSerializer();
        }

        public async Task<IClientSession<IAccessClient>> CreateAsync(EndPoint endPoint, CancellationToken cancellationToken)
        {
            if (endPoint == null)
            {
                throw new ArgumentNullException(nameof (endPoint));
            }

            // Declared outside the try so the catch can dispose whichever layers were acquired
            // before a failure; if the UDP call throws, both are still null and the
            // null-conditional calls skip them.
            IUdpTransportLayer udpTransportLayer = null;
            IDtlsTransportLayer dtlsTransportLayer = null;
            try
            {
                udpTransportLayer = await _udpSessionManager.GetOrCreateSessionAsync(endPoint, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                if (await _transportLayerExtensionsWrapper.IsSmartSecSupportedAsync(udpTransportLayer, cancellationToken).ConfigureAwait(continueOnCapturedContext: false))
                {
                    // Reached only when the UDP layer answers true, so a DTLS session is never
                    // opened for a device that answers false.
                    dtlsTransportLayer = await _dtlsSessionManager.GetOrCreateSessionAsync(endPoint, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                    MultiplexLayer secureMultiplexLayer = new MultiplexLayer(ServiceLayer.Secure, dtlsTransportLayer);
                    // Throwing here is caught below, so both the UDP and the DTLS layer are
                    // disposed before the exception propagates.
                    if (!(await _serviceInventoryClientFactory.Create(secureMultiplexLayer).IsServiceSupportedAsync(ServiceIdentifier.AccessControlManagement, cancellationToken).ConfigureAwait(continueOnCapturedContext: false)))
                    {
                        throw new NotSupportedException("The target AMC does not support AccessControlManagement service.");
                    }

                    // Disposing this session disposes both layers; here both are set.
                    return new ClientSession<IAccessClient>(new SecureAccessClient(secureMultiplexLayer, _accessManagementPacketCreator, _accessManagementPacketSerializer), delegate
                    {
                        udpTransportLayer?.Dispose();
                        dtlsTransportLayer?.Dispose();
                    });
                }

                // Classic path: dtlsTransportLayer is still null, so the dispose delegate disposes
                // only the UDP layer.
                return new ClientSession<IAccessClient>(new ClassicAccessClient(udpTransportLayer, _sdebPacketCreator, _sdebPacketSerializer), delegate
                {
                    udpTransportLayer?.Dispose();
                    dtlsTransportLayer?.Dispose();
                });
            }
            catch (Exception)
            {
                udpTransportLayer?.Dispose();
                dtlsTransportLayer?.Dispose();
                throw;
            }
        }

        public Task<IClientSession<IAccessClient>> RecreateAsync(EndPoint endPoint, CancellationToken cancellationToken)
        {
            if (endPoint == null)
            {
                throw new ArgumentNullException(nameof (endPoint));
            }

            // The null check runs before either manager is touched; DTLS is forced before UDP, and
            // CreateAsync then acquires UDP first and DTLS second.
            _dtlsSessionManager.ForceNewSession(endPoint);
            _udpSessionManager.ForceNewSession(endPoint);
            return CreateAsync(endPoint, cancellationToken);
        }
    }
}
