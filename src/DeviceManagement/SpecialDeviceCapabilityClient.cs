using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Net.Amc.Communications.Discovery;
using Ixdalin.Net.Amc.Communications.Layers.Discovery;
using Ixdalin.Net.Amc.Communications.NetworkConfiguration;

namespace Ixdalin.Net.Amc.Communications.DeviceManagement;

internal sealed class SpecialDeviceCapabilityClient: IDeviceCapabilityClient
{
    private readonly EndPoint _endPoint;
    private readonly IInternalAmcDiscoveryClient _internalAmcDiscoveryClient;
    private readonly IDeviceCapabilityClient _deviceCapabilityClient;

    public SpecialDeviceCapabilityClient(EndPoint endPoint, IInternalAmcDiscoveryClient internalAmcDiscoveryClient, IDeviceCapabilityClient deviceCapabilityClient)
    {
        _endPoint = endPoint ?? throw new ArgumentNullException(nameof(endPoint));
        _internalAmcDiscoveryClient = internalAmcDiscoveryClient ?? throw new ArgumentNullException(nameof(internalAmcDiscoveryClient));
        _deviceCapabilityClient = deviceCapabilityClient ?? throw new ArgumentNullException(nameof(deviceCapabilityClient));
    }

    public async Task<bool> IsSmartSecSupportedAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        switch (_endPoint)
        {
            case IPEndPoint:
            {
                return await _deviceCapabilityClient.IsSmartSecSupportedAsync(cancellationToken).ConfigureAwait(false);
            }
            case MacEndPoint macEndPoint:
            {
                using var linkedCancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                linkedCancellationSource.CancelAfter(DefaultTimeIntervals.Timeout);
                var amc = await _internalAmcDiscoveryClient.DiscoverAmcAsync(macEndPoint, linkedCancellationSource.Token).ConfigureAwait(false);
                return amc.Flags.HasFlag(DiscoveryPacketFlags.SupportsKeyBasedSecurity);
            }
            default:
                throw new InvalidOperationException("Invalid endpoint type");
        }
    }

    public Task<bool> IsHscSessionActiveAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        return _deviceCapabilityClient.IsHscSessionActiveAsync(cancellationToken);
    }
}
