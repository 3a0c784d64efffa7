/*
 * Immutable progress report that pairs a download stage with a fraction from 0.0 to 1.0, or with
 * NaN when the stage has no measurable progress.
 */
using System;
using System.ComponentModel;

namespace Ixdalin.Net.Amc.Communications.FirmwareManagement;

/// <summary>
///     A data structure describing the progress of an AMC firmware download.
/// </summary>
public sealed class FirmwareDownloadProgress
{
    /// <summary>
    ///     Gets the download progress. The progress ranges between 0.0 and 1.0.
    ///     If the progress cannot be computed, <see cref="double.NaN" /> is returned.
    /// </summary>
    public double Progress { get; }

    /// <summary>
    ///     Gets the firmware download stage.
    /// </summary>
    public FirmwareDownloadStage Stage { get; }

    /// <summary>
    ///     Initializes an instance of the <see cref="FirmwareDownloadProgress" /> implementation.
    /// </summary>
    /// <param name="stage">The firmware download stage.</param>
    public FirmwareDownloadProgress(FirmwareDownloadStage stage)
        : this(stage, double.NaN)
    {
    }

    /// <summary>
    ///     Initializes an instance of the <see cref="FirmwareDownloadProgress" /> implementation.
    /// </summary>
    /// <param name="stage">The firmware download stage.</param>
    /// <param name="progress">The firmware download progress.</param>
    public FirmwareDownloadProgress(FirmwareDownloadStage stage, double progress)
    {
        // Rejects numeric values that are not named members of FirmwareDownloadStage.
        if (!Enum.IsDefined(typeof (FirmwareDownloadStage), stage)) throw new InvalidEnumArgumentException(nameof(stage), (int)stage, typeof (FirmwareDownloadStage));
        // NaN passes this check because every comparison with NaN is false and NaN is not
        // infinite; 1.0 itself is allowed, as DownloadingState reports after the last page.
        if (progress < 0.0 || progress > 1.0 || double.IsInfinity(progress)) throw new ArgumentOutOfRangeException(nameof(progress));

        Stage = stage;
        Progress = progress;
    }
}
