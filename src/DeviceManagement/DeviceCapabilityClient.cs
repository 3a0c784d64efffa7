using System;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Net.Amc.Communications.Extensions;
using Ixdalin.Net.Amc.Communications.Layers.Transport;

namespace Ixdalin.Net.Amc.Communications.DeviceManagement;

internal sealed class DeviceCapabilityClient : IDeviceCapabilityClient
{
    private readonly ITransportLayer _udpTransportLayer;

    public DeviceCapabilityClient(ITransportLayer udpTransportLayer)
    {
        _udpTransportLayer = udpTransportLayer ?? throw new ArgumentNullException(nameof(udpTransportLayer));
    }

    public async Task<bool> IsSmartSecSupportedAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        using CancellationTokenSource linkedCancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        linkedCancellationSource.CancelAfter(DefaultTimeIntervals.Timeout);

        return await _udpTransportLayer.IsSmartSecSupportedAsync(linkedCancellationSource.Token).ConfigureAwait(false);
    }

    public async Task<bool> IsHscSessionActiveAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        using CancellationTokenSource linkedCancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        linkedCancellationSource.CancelAfter(DefaultTimeIntervals.Timeout);

        (bool isHscSessionActive, _) = await _udpTransportLayer.IsHscSessionActiveAsync(linkedCancellationSource.Token).ConfigureAwait(false);

        return isHscSessionActive;
    }
}
