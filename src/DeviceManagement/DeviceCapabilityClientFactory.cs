using System;
using System.Net;
using System.Threading.Tasks;
using System.Threading;
using Ixdalin.Net.Amc.Communications.Extensions;
using Ixdalin.Net.Amc.Communications.Layers.Transport.Udp;
using Ixdalin.Net.Amc.Communications.Logger;
using Ixdalin.Net.Amc.Communications.SessionManagement;

namespace Ixdalin.Net.Amc.Communications.DeviceManagement;

/// <summary>
/// Default implementation of factory which is able to create <see cref="IDeviceCapabilityClient"/> instances.
/// </summary>
public sealed class DeviceCapabilityClientFactory : IDeviceCapabilityClientFactory
{
    private readonly IAmcLogger _amcLogger;
    private readonly ISessionManager<IUdpTransportLayer> _udpSessionManager;

    /// <summary>
    /// Initializes a new instance of the <see cref="DeviceCapabilityClientFactory"/> class.
    /// </summary>
    public DeviceCapabilityClientFactory() : this(new NullAmcLogger())
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DeviceCapabilityClientFactory"/> class.
    /// </summary>
    /// <param name="amcLogger">The AMC logger.</param>
    public DeviceCapabilityClientFactory(IAmcLogger amcLogger)
    {
        _amcLogger = amcLogger ?? throw new ArgumentNullException(nameof(amcLogger));
        _udpSessionManager = UdpSessionManager.GetDefaultInstance();
    }

    /// <inheritdoc cref="IDeviceCapabilityClientFactory.CreateClientSessionAsync"/>
    public async Task<IClientSession<IDeviceCapabilityClient>> CreateClientSessionAsync(EndPoint endPoint, CancellationToken cancellationToken = default(CancellationToken))
    {
        endPoint.ThrowIfInvalid();
        IUdpTransportLayer udpTransportLayer = null;
        using CancellationTokenSource linkedCancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        linkedCancellationSource.CancelAfter(DefaultTimeIntervals.Timeout);

        try
        {
            _amcLogger.LogInformation(endPoint, Direction.None, "Creating device capability client session...");
            udpTransportLayer = await _udpSessionManager.GetOrCreateSessionAsync(endPoint, cancellationToken).ConfigureAwait(false);
            var client = new ClientSession<IDeviceCapabilityClient>(new DeviceCapabilityClient(udpTransportLayer), () =>
            {
                udpTransportLayer?.Dispose();
                _amcLogger.LogDebug(endPoint, Direction.None, "Device capability client session is disposed.");
            });
            _amcLogger.LogInformation(endPoint, Direction.None, "Device capability client session created.");
            return client;
        }
        catch (Exception exc)
        {
            _amcLogger.LogError(endPoint, Direction.None, exc, exc.Message);
            udpTransportLayer?.Dispose();
            _amcLogger.LogDebug(endPoint, Direction.None, "Device capability client session is disposed.");
            throw;
        }
    }
}
