/*
* Final state: reports the Completed stage with NaN progress and clears context.State, so no next
* state is set.
*/
using System;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.Net.Amc.Communications.FirmwareManagement
{
    /// <summary>
    /// Indicates that the download process is completed.
    /// </summary>
    internal sealed class CompletedState : IDownloading
    {
        /// <summary>
        /// Executes the logic required in the current state.
        /// </summary>
        /// <param name="context">State context.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="context"/> is null.</exception>
        public Task ExecuteAsync(FirmwareDownloadContext context, CancellationToken cancellationToken)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            // The Completed report has no progress value, so Progress is NaN.
            context.DownloadProgress?.Report(new FirmwareDownloadProgress(FirmwareDownloadStage.Completed));

            // A null state is the terminal marker that ends the state loop.
            context.State = null;

            return Task.CompletedTask;
        }

        /// <summary>
        /// Gets the state as text presentation.
        /// </summary>
        public override string ToString() => $"{nameof(CompletedState)}";
    }
}
