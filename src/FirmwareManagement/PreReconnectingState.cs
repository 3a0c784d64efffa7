/*
 * After the restart, asks the device whether it supports SmartSec and compares that with the
 * image's header flag. A match leads to ReconnectingState. A mismatch waits two seconds in
 * StartWaitingState and returns here, repeating until the two match or the token is cancelled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.Net.Amc.Communications.FirmwareManagement;

internal sealed class PreReconnectingState : IDownloading
{
    public async Task ExecuteAsync(FirmwareDownloadContext context, CancellationToken cancellationToken)
    {
        if (context == null) throw new ArgumentNullException(nameof(context));

        bool isSmartSecSupported = await context.DeviceCapabilityClient.IsSmartSecSupportedAsync(cancellationToken).ConfigureAwait(false);
        if (isSmartSecSupported == context.Firmware.Metadata.IsSmartSecSupported)
        {
            context.State = new ReconnectingState();
        }
        else
        {
            TimeSpan timespan = TimeSpan.FromSeconds(2);
            context.State = new StartWaitingState(timespan);
        }
    }

    public override string ToString()
    {
        return nameof(PreReconnectingState);
    }
}
