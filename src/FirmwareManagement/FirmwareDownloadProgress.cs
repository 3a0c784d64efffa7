/*
* Immutable progress report that pairs a download stage with a fraction from 0.0 to 1.0, or with
* NaN when the stage has no measurable progress.
*/
using System;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;

namespace Ixdalin.Net.Amc.Communications.FirmwareManagement
{
    /// <summary>
    /// A class that defines the firmware download progress.
    /// </summary>
    public sealed class FirmwareDownloadProgress
    {
        /// <summary>
        /// Gets download progress in percentage.
        /// </summary>
        public double Progress { get; }

        /// <summary>
        /// Gets the firmware download stage.
        /// </summary>
        public FirmwareDownloadStage Stage { get; }

        /// <summary>
        /// Creates a new instance of <see cref="FirmwareDownloadProgress"/> without specify the progress(double.Nan) using generic report downloading updates.
        /// </summary>
        /// <param name="stage">Defines the current firmware download stage.</param>
        /// <exception cref="InvalidEnumArgumentException">Thrown when there is no defined value for constant specified in the
        /// parameter <paramref name="stage"/>.</exception>
        public FirmwareDownloadProgress(FirmwareDownloadStage stage)
            : this(stage, double.NaN)
        {
        }

        /// <summary>
        /// Creates a new instance of <see cref="FirmwareDownloadProgress"/>.
        /// </summary>
        /// <param name="stage">Defines the current firmware download stage.</param>
        /// <param name="progress">Firmware download progress in percentage - value between 0 and 1.</param>
        /// <exception cref="InvalidEnumArgumentException">Thrown when there is no defined value for constant specified in the
        /// parameter <paramref name="stage"/>.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when outside the range 0% to 100% (0 - 1) -
        /// but no value means (Nan) is considered in the scope of this contract.</exception>
        public FirmwareDownloadProgress(FirmwareDownloadStage stage, double progress)
        {
            // A casted integer that names no stage is rejected; the byte cast in the exception
            // assumes stage values fit in a byte.
            if (!Enum.IsDefined(typeof(FirmwareDownloadStage), stage))
            {
                throw new InvalidEnumArgumentException(nameof(stage), (byte)stage, typeof(FirmwareDownloadStage));
            }
            else if (progress < 0 || progress > 1 || double.IsInfinity(progress))
            {
                throw new ArgumentOutOfRangeException(nameof(progress));
            }

            // NaN passes this check because every comparison with NaN is false and NaN is not
            // infinite; 1.0 itself is allowed, as DownloadingState reports after the last page.
            // Rejects numeric values that are not named members of FirmwareDownloadStage.
            Stage = stage;
            Progress = progress;
        }
    }
}
