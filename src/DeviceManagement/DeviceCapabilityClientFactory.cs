/*
 * Builds client sessions for device capability queries. It checks the endpoint, gets or creates a
 * UDP transport session from the session manager under a timeout, and wraps that transport in a
 * DeviceCapabilityClient. Both are handed back in a ClientSession whose dispose callback disposes
 * the transport and logs. On any failure along the way, it logs the error, disposes the transport
 * if one was obtained, and rethrows the exception. Logging goes to the injected logger, or to a
 * NullAmcLogger when the parameterless constructor is used.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Net.Amc.Communications.Exceptions;
using Ixdalin.Net.Amc.Communications.Extensions;
using Ixdalin.Net.Amc.Communications.Layers.Transport.Udp;
using Ixdalin.Net.Amc.Communications.Logger;
using Ixdalin.Net.Amc.Communications.SessionManagement;

namespace Ixdalin.Net.Amc.Communications.DeviceManagement
{
    
    using Amc.Communications.Logger;
    
    using Amc.Communications.NetworkConfiguration;
    
    using Layers.Discovery;
    
    using Layers.Transport.Udp;
    
    using SessionManagement;
    
    public sealed class DeviceCapabilityClientFactory : IDeviceCapabilityClientFactory
    {
        private readonly IAmcLogger _amcLogger;

        private readonly ISessionManager<IUdpTransportLayer> _udpSessionManager;

        public DeviceCapabilityClientFactory()
            : this(new NullAmcLogger())
        {
        }

        /// <param name="amcLogger">The AMC logger.</param>
        /// Initializes a new instance of the <see cref="DeviceCapabilityClientFactory"/> class.
        public DeviceCapabilityClientFactory(IAmcLogger amcLogger)
        {
            _amcLogger = amcLogger ?? throw new ArgumentNullException(nameof (amcLogger));
            // The session manager is not injected; it always comes from
            // UdpSessionManager.GetDefaultInstance.
            _udpSessionManager = UdpSessionManager.GetDefaultInstance();
        }

        /// <inheritdoc cref="IDeviceCapabilityClientFactory.CreateClientSessionAsync"/>
        public async Task<IClientSession<IDeviceCapabilityClient>> CreateClientSessionAsync(EndPoint endPoint, CancellationToken cancellationToken = default(CancellationToken))
        {
            endPoint.ThrowIfInvalid();
            // Declared outside the try block so the catch can dispose it; it stays null if the
            // failure happens before the session is obtained.
            IUdpTransportLayer udpTransportLayer = null;

            // The linked timeout source bounds the session request below.
            using var linkedCancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // This deadline bounds only getting the transport session; the returned client sets
            // its own timeout for each query.
            linkedCancellationSource.CancelAfter(DefaultTimeIntervals.Timeout);
            try
            {
                _amcLogger.LogDebug(endPoint, Direction.None, "Creating device capability client session...");

                udpTransportLayer = await _udpSessionManager.GetOrCreateSessionAsync(endPoint, linkedCancellationSource.Token).ConfigureAwait(continueOnCapturedContext: false);
                var deviceCapabilityClient = new DeviceCapabilityClient(udpTransportLayer);
                var clientSession = new ClientSession<IDeviceCapabilityClient>(deviceCapabilityClient, delegate
                {
                    udpTransportLayer?.Dispose();
                    _amcLogger.LogDebug(endPoint, Direction.None, "Device capability client session is disposed.");
                });

                _amcLogger.LogDebug(endPoint, Direction.None, "Device capability client session created.");
                return clientSession;
            }
            catch (Exception ex)
            {
                _amcLogger.LogError(endPoint, Direction.None, ex, ex.Message);
                udpTransportLayer?.Dispose();
                _amcLogger.LogDebug(endPoint, Direction.None, "Device capability client session is disposed.");
                // A bare throw rethrows with the original stack trace after the cleanup above.
                throw;
            }
        }
    }
}
