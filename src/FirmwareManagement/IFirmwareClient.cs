namespace Ixdalin.Net.Amc.Communications.FirmwareManagement
{
using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// This interface defines methods for firmware management.
/// </summary>
public interface IFirmwareClient
    {
        /// <summary>
        /// Gets current firmware version.
        /// </summary>
        /// <param name="cancellationToken">The token to observe.</param>
        /// <returns><see cref="AmcFirmwareVersion"/></returns>
        /// <exception cref="AmcFirmwareException">Thrown when error occurs during fetching device firmware version.</exception>
        Task<AmcFirmwareVersion> GetCurrentFirmwareVersionAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Downloads new firmware.
        /// </summary>
        /// <param name="firmware"><see cref="Firmware"/> to download.</param>
        /// <param name="progress">The progress.</param>
        /// <param name="cancellationToken">The token to observe.</param>
        /// <exception cref="AmcFirmwareException">If an error occurs during firmware download.</exception>
        /// <exception cref="InvalidOperationException">There are ongoing 'DownloadFirmwareAsync' operation.</exception>
        Task DownloadFirmwareAsync(
            Firmware firmware,
            IProgress<FirmwareDownloadProgress> progress = null,
            CancellationToken cancellationToken = default);
    }
}
