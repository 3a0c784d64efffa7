/*
 * Tests FirmwareClient downloads against AmcDevice and StandInDevice instances that record the
 * firmware pages they receive. FirmwareUpdates holds the shared pieces: a 16-byte master key, a
 * session factory wired to fixed and master key providers, and a locked progress log. The main
 * test runs three updates at once and checks several results: the progress fractions per
 * 512-character page, the stages after downloading, the pages the device stored, and the version
 * after restart. The other tests check that a second download is refused while one runs, and that
 * a different version after restart fails the update at verification.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using Ixdalin.Net.Amc.Communications.FirmwareManagement;
using Ixdalin.Net.Amc.Communications.Stubs;
using Xunit;

namespace Ixdalin.Net.Amc.Communications.Tests;

/// <summary>
/// Firmware updates through FirmwareClientFactory against the stand-in device on 127.0.0.1, SmartSec off (and on, with a SmartSec file).
/// The state machine's fixed waits (cold start 5 s, start 5 s, update wait 5 s) and the 6 s SmartSec probe
/// of each access session make one update take about 40 s.
/// </summary>
internal static class FirmwareUpdates
{
    /// <summary>
    /// The bytes 1 to 16. MasterKeyProvider gives this key to the client, and the test builds the
    /// device's HscSession from it, so both sides hold the same key.
    /// </summary>
    public static readonly byte[] MasterKey = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();

    /// <summary>
    /// A firmware file without SmartSec, as the device (SmartSec off) reports after its restart.
    /// </summary>
    public static byte[] CreateFile() => FirmwareFiles.Create(flags: 0x0004);

    public static Task<IClientSession<IFirmwareClient>> CreateSessionAsync(AmcDevice device, CancellationToken cancellationToken)
    {
        return new FirmwareClientFactory(new FixedKeyProvider(), new MasterKeyProvider())
            .CreateClientSessionAsync(device.EndPoint, cancellationToken);
    }

    /// <summary>
    /// Keeps the reports in the order they were made.
    /// </summary>
    public sealed class ProgressLog : IProgress<FirmwareDownloadProgress>
    {
        /// <summary>
        /// Reports can arrive from the download while the test reads, so every access takes the
        /// lock on this list.
        /// </summary>
        private readonly List<FirmwareDownloadProgress> _reports = new List<FirmwareDownloadProgress>();

        public IReadOnlyList<FirmwareDownloadProgress> Reports
        {
            get
            {
                lock (_reports)
                {
                    // Returns a copy, so a caller can enumerate it while more reports are added.
                    return _reports.ToList();
                }
            }
        }

        public void Report(FirmwareDownloadProgress value)
        {
            lock (_reports)
            {
                _reports.Add(value);
            }
        }
    }

    private sealed class MasterKeyProvider : IHostSecureMasterKeyProvider
    {
        public Task<byte[]> GetMasterKeyAsync(EndPoint endPoint, CancellationToken cancellationToken = default) => Task.FromResult(MasterKey);
    }
}

/// <summary>
/// FirmwareClientFactory sets the process-wide DTLS session manager's key provider, so these share the "Sessions" collection.
/// </summary>
[Collection("Sessions")]
public class FirmwareClientTests
{
    [Fact]
    public async Task DownloadFirmwareUpdatesTheDeviceWithAndWithoutHscSessionAndWithSmartSec()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(120));

        // The three updates run concurrently on separate devices and share the one 120 s timeout.
        await Task.WhenAll(UpdateAsync(withHscSession: true), UpdateAsync(withHscSession: false), UpdateAsync(withHscSession: false, smartSec: true));

        async Task UpdateAsync(bool withHscSession, bool smartSec = false)
        {
            // With withHscSession the device starts with an HscSession built from the shared
            // master key; after the update the device's HscSession must be null.
            var hscSession = withHscSession ? new HscSession(FirmwareUpdates.MasterKey, "20240131", Enumerable.Repeat((byte)7, 16).ToArray()) : null;
            using var device = await StandInDevice.StartAsync(smartSec, timeout.Token, hscSession);
            using var session = await FirmwareUpdates.CreateSessionAsync(device, timeout.Token);
            // The SmartSec run uses Create's default flags, which carry the SmartSec bit; the
            // other runs use a file without it.
            var file = smartSec ? FirmwareFiles.Create() : FirmwareUpdates.CreateFile();
            var progress = new FirmwareUpdates.ProgressLog();

            // canSeek: true gives the client a stream with a length, while each read still returns
            // at most 100 bytes.
            await session.Client.DownloadFirmwareAsync(new Firmware(new PieceByPieceStream(file, canSeek: true)), progress, timeout.Token);

            // Pages are 512 characters of the file, rounded up: a 2016-byte file gives (2016 +
            // 511) / 512 = 4 pages.
            var pageCount = (file.Length + 511) / 512;
            // One Downloading report per page at its start offset over the file length, then 1.0;
            // for 2016 bytes that is 0, 512/2016, 1024/2016, 1536/2016 and 1.
            var expectedDownloading = Enumerable.Range(0, pageCount).Select(page => page * 512.0 / file.Length).Append(1.0);
            Assert.Equal(expectedDownloading, progress.Reports.TakeWhile(p => p.Stage == FirmwareDownloadStage.Downloading).Select(p => p.Progress));
            Assert.Equal(
                new[] { FirmwareDownloadStage.StartingFirmware, FirmwareDownloadStage.UpdateWaiting, FirmwareDownloadStage.VerifyingVersion, FirmwareDownloadStage.Completed },
                progress.Reports.SkipWhile(p => p.Stage == FirmwareDownloadStage.Downloading).Select(p => p.Stage));
            // Page indexes must run 0 to pageCount - 1 in order, and their texts joined must equal
            // the whole file, so no page was lost, repeated or reordered.
            Assert.Equal(Enumerable.Range(0, pageCount), device.FirmwarePages.Keys);
            Assert.Equal(Encoding.ASCII.GetString(file), string.Concat(device.FirmwarePages.Values));
            Assert.Null(device.HscSession);

            // The version is read only once the device is back from its restart.
            await StandInDevice.WaitForRestartAsync(timeout.Token);
            var version = await session.Client.GetCurrentFirmwareVersionAsync(timeout.Token);
            Assert.Equal(FirmwareFiles.ClassicVersion, version.ApplicationVersion.Version);
        }
    }

    [Fact]
    public async Task SecondDownloadWhileOneRunsIsRefused()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var device = await StandInDevice.StartAsync(false, timeout.Token);
        using var session = await FirmwareUpdates.CreateSessionAsync(device, timeout.Token);
        using var firstCancellation = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token);

        // Not awaited, so the first download is still running when the second call below starts.
        var first = session.Client.DownloadFirmwareAsync(new Firmware(new MemoryStream(FirmwareUpdates.CreateFile())), null, firstCancellation.Token);
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => session.Client.DownloadFirmwareAsync(new Firmware(new MemoryStream(FirmwareUpdates.CreateFile())), null, timeout.Token));

        // Cancelling the first download ends it with cancellation, so the test leaves nothing
        // running.
        firstCancellation.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => first);
    }
}

[Collection("Sessions")]
public class FirmwareVerificationTests
{
    [Fact]
    public async Task DeviceBackWithAnotherVersionFailsTheUpdate()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(120));
        // VersionAfterUpdate makes the device report, after its restart, a version one digit away
        // from the file's ClassicVersion.
        using var device = new AmcDevice(new IPEndPoint(IPAddress.Loopback, TestPorts.Next()), StandInDevice.SerialNumber, PhysicalAddress.Parse("0011223344AA"), false)
        {
            VersionAfterUpdate = "02.07abc01.02.04wxyz",
        };
        await device.StartAsync(timeout.Token);
        using var session = await FirmwareUpdates.CreateSessionAsync(device, timeout.Token);
        var progress = new FirmwareUpdates.ProgressLog();

        await Assert.ThrowsAsync<AmcFirmwareException>(
            () => session.Client.DownloadFirmwareAsync(new Firmware(new MemoryStream(FirmwareUpdates.CreateFile())), progress, timeout.Token));
        // The last report is VerifyingVersion, so the update failed at verification and not
        // earlier.
        Assert.Equal(FirmwareDownloadStage.VerifyingVersion, progress.Reports.Last().Stage);
    }
}
