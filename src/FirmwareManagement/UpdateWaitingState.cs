/*
 * Pauses, five seconds by default, before handing over to ReconnectingState. Cancellation throws
 * from Task.Delay and leaves context.State unchanged.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.Net.Amc.Communications.FirmwareManagement;

internal sealed class UpdateWaitingState : IDownloading
{
    private readonly TimeSpan _waitTimeSpan;

    public UpdateWaitingState()
        : this(TimeSpan.FromSeconds(5))
    {
    }

    public UpdateWaitingState(TimeSpan waitTimeSpan)
    {
        _waitTimeSpan = waitTimeSpan;
    }

    public async Task ExecuteAsync(FirmwareDownloadContext context, CancellationToken cancellationToken)
    {
        if (context == null) throw new ArgumentNullException(nameof(context));

        await Task.Delay(_waitTimeSpan, cancellationToken).ConfigureAwait(false);

        context.State = new ReconnectingState();
    }

    public override string ToString()
    {
        return nameof(UpdateWaitingState);
    }
}
