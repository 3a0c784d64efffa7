namespace Ixdalin.Net.Amc.Communications.FirmwareManagement
{
/// <summary>
/// The firmware download stage.
/// </summary>
public enum FirmwareDownloadStage : byte
{
    /// <summary>
    /// Downloading.
    /// </summary>
    Downloading = 0x01,

    /// <summary>
    /// Starting firmware.
    /// </summary>
    StartingFirmware = 0x02,

    /// <summary>
    /// Verifying version.
    /// </summary>
    VerifyingVersion = 0x03,

    /// <summary>
    /// Completed.
    /// </summary>
    Completed = 0x04,

    /// <summary>
    /// Waiting for the device to finish updating.
    /// </summary>
    UpdateWaiting = 0x05,
}
}
