namespace Ixdalin.Net.Amc.Communications.FirmwareManagement
{
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The downloading stage.
/// </summary>
internal interface IDownloading
    {
        /// <summary>
        /// Executes the stage.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Task instance representing the executing the stage operation.</returns>
        Task ExecuteAsync(FirmwareDownloadContext context, CancellationToken cancellationToken);
    }
}
