namespace Ixdalin.Net.Amc.Communications.DeviceManagement;

using Ixdalin.Net.Amc.Communications.Discovery;
using Ixdalin.Net.Amc.Communications.Extensions;
using Ixdalin.Net.Amc.Communications.Logger;
using Ixdalin.Net.Amc.Communications.SessionManagement;

/// <summary>
/// This class represents a factory for creating device management client sessions.
/// </summary>
public sealed class DeviceManagementFactory : IDeviceManagementFactory<EndPoint>
{
    private readonly IAmcLogger _amcLogger;
    private readonly ISessionManager _udpSessionManager;

    /// <summary>
    /// Initializes a new instance of the <see cref="DeviceManagementFactory"/> class.
    /// </summary>
    /// <param name="deviceCommunicationKeyProvider">The device communication key provider can be used for securing the communication link.</param>
    public DeviceManagementFactory(IDeviceCommunicationKeyProvider deviceCommunicationKeyProvider)
        : this(new NullAmcLogger(), deviceCommunicationKeyProvider)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DeviceManagementFactory"/> class.
    /// </summary>
    /// <param name="amcLogger">The custom logger.</param>
    /// <param name="deviceCommunicationKeyProvider">The device communication key provider can be used for securing the communication link.</param>
    public DeviceManagementFactory(IAmcLogger amcLogger, IDeviceCommunicationKeyProvider deviceCommunicationKeyProvider)
    {
        _amcLogger = amcLogger ?? throw new ArgumentNullException(nameof(amcLogger));

        if (deviceCommunicationKeyProvider == null)
        {
            throw new ArgumentNullException(nameof(deviceCommunicationKeyProvider));
        }

        // All factories share one UDP session store and manager, so sessions for an endpoint are
        // reused across client instances.
        ISessionStore<Ixdalin.Net.Amc.Communications.Layers.Transport.Udp.UdpTransportLayer> udpSessionStore = SessionStore<Ixdalin.Net.Amc.Communications.Layers.Transport.Udp.UdpTransportLayer>.GetInstance();
        _udpSessionManager = UdpSessionManager.GetInstance(udpSessionStore, new Ixdalin.Net.Amc.Communications.Layers.Transport.Udp.UdpTransportLayerFactory());
    }

    /// <inheritdoc/>
    public Task<IClientSession<IDeviceManagementClient>> CreateClientSessionAsync(EndPoint endPoint, CancellationToken cancellationToken = default)
    {
        endPoint.ValidateEndPoint();
        // The linked, time-limited token is disposed when this method returns and is not passed
        // on, so it does not limit later calls on the session.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        cts.CancelAfter(DefaultTimeIntervals.Timeout);

        // Only IP endpoints have a UDP session to release; other endpoint types close with no
        // action.
        void CloseClientSession()
        {
            if (endPoint is IPEndPoint)
            {
                // Handed to the client session as its close action and also used on the failure
                // path, so a failed creation releases the session too.
                _udpSessionManager?.RemoveSession(endPoint);
            }
        }

        try
        {
            var discoverClient = new InternalAmcDiscoveryClient(new AmcDiscoveryClientFactory());
            var clientSession = new ClientSession<IDeviceManagementClient>(new DeviceManagementClient(endPoint, discoverClient, _udpSessionManager), CloseClientSession);
            return Task.FromResult<IClientSession<IDeviceManagementClient>>(clientSession);
        }
        catch (Exception ex)
        {
            _amcLogger.LogError(endPoint, Direction.None, ex, ex.Message);
            CloseClientSession();
            throw;
        }
    }
}
