/*
 * Final state: reports the Completed stage with NaN progress and clears context.State, so no next
 * state is set.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.Net.Amc.Communications.FirmwareManagement;

internal sealed class CompletedState : IDownloading
{
    public Task ExecuteAsync(FirmwareDownloadContext context, CancellationToken cancellationToken)
    {
        if (context == null) throw new ArgumentNullException(nameof(context));

        context.DownloadProgress?.Report(new FirmwareDownloadProgress(FirmwareDownloadStage.Completed));
        context.State = null;

        return Task.CompletedTask;
    }

    public override string ToString()
    {
        return nameof(CompletedState);
    }
}
