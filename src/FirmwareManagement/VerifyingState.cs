/*
 * Last check of a download: asks the restarted device for the version it runs and compares it with
 * the firmware file's version (the bootloader version for a bootloader file, else the application
 * version). A match leads to CompletedState; any other version fails the download.
 */
namespace Ixdalin.Net.Amc.Communications.FirmwareManagement;

internal sealed class VerifyingState : IDownloading
{
    public async Task ExecuteAsync(FirmwareDownloadContext context, CancellationToken cancellationToken)
    {
        if (context == null) throw new ArgumentNullException(nameof(context));

        context.DownloadProgress?.Report(new FirmwareDownloadProgress(FirmwareDownloadStage.VerifyingVersion));

        var deviceVersion = await context.AccessClientSession.Client.RequestFirmwareVersionAsync(cancellationToken).ConfigureAwait(false);
        var expectedVersion = context.Firmware.Metadata.FirmwareVersion;
        var runningVersion = expectedVersion.IsBootloader ? deviceVersion.BootloaderVersion : deviceVersion.ApplicationVersion;
        if (!expectedVersion.Equals(runningVersion))
        {
            throw new AmcFirmwareException($"The device runs firmware '{runningVersion}' instead of the downloaded '{expectedVersion}'.");
        }

        context.State = new CompletedState();
    }

    public override string ToString()
    {
        return nameof(VerifyingState);
    }
}
