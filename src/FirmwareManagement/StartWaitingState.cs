/*
 * Pauses, five seconds by default or two when PreReconnectingState loops back, then hands over to
 * PreReconnectingState. A cancelled token ends the pause with an exception and no state change.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.Net.Amc.Communications.FirmwareManagement;

internal sealed class StartWaitingState : IDownloading
{
    private readonly TimeSpan _waitTimeSpan;

    public StartWaitingState()
        : this(TimeSpan.FromSeconds(5))
    {
    }

    public StartWaitingState(TimeSpan waitTimeSpan)
    {
        _waitTimeSpan = waitTimeSpan;
    }

    public async Task ExecuteAsync(FirmwareDownloadContext context, CancellationToken cancellationToken)
    {
        if (context == null) throw new ArgumentNullException(nameof(context));

        await Task.Delay(_waitTimeSpan, cancellationToken).ConfigureAwait(false);

        context.State = new PreReconnectingState();
    }

    public override string ToString()
    {
        return nameof(StartWaitingState);
    }
}
