/*
 * Sends one firmware page per run and advances the context only when the device acknowledges that
 * page. Each run reports progress, reads up to 512 bytes at BytesSent, wraps them in an l9 request
 * and resends until a q2 reply arrives. Once the last page is confirmed it moves on to
 * StartingState.
 */
using System;
using System.Reactive.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Net.Amc.Communications.AccessManagement;
using Ixdalin.Net.Amc.Communications.Extensions;

namespace Ixdalin.Net.Amc.Communications.FirmwareManagement;

/// Does the following operations:
/// 1. Gets the flash data block from the upgrade data and send it;
/// 2. Increments the current page;
/// 3. Moves to the starting state once all data is sent.
internal sealed class DownloadingState : IDownloading
{
    private const string _downloadReplyPacketType = "q2";
    private const string _downloadRequestPacketType = "l9";

    public async Task ExecuteAsync(FirmwareDownloadContext context, CancellationToken cancellationToken)
    {
        if (context == null) throw new ArgumentNullException(nameof(context));

        context.DownloadProgress?.Report(new FirmwareDownloadProgress(FirmwareDownloadStage.Downloading, context.Progress));

        // Pages hold at most 512 bytes; for example, 1300 bytes are sent as 512, 512 and 276.
        int pageSize = Math.Min(context.BytesRemaining, FirmwareDownloadContext.PageSize);
        byte[] data = await context.Firmware.GetDataBlockAsync(context.BytesSent, pageSize, cancellationToken).ConfigureAwait(false);
        string dataBlock = Encoding.ASCII.GetString(data, 0, pageSize);

        IObservable<IAccessPacket> downloadingAckPacketObservable = context.AccessClientSession.Client.WhenPacketReceived
            .Where(p => string.Equals(p.Type, _downloadReplyPacketType, StringComparison.InvariantCulture));

        // Page number, four zeros, the page number again, then the data; page 7 starts "00070000"
        // followed by "0007".
        string content = $"{context.CurrentPage:d04}0000{context.CurrentPage:d04}{dataBlock}";
        IAccessPacket downloadingPacket = context.AccessClientSession.Client.AccessPacketCreator.CreatePacket(_downloadRequestPacketType, content);
        IAccessPacket downloadingAckPacket = await context.AccessClientSession.Client.ResendUntilReplyAvailableAsync(downloadingPacket, downloadingAckPacketObservable, cancellationToken).ConfigureAwait(false);

        // A reply naming another page leaves the counters and the state unchanged, so the same
        // page is sent on the next run.
        if (context.CurrentPage == downloadingAckPacket.FirmwareAcknowledgedPage())
        {
            context.CurrentPage++;
            context.BytesSent += pageSize;
            context.BytesRemaining -= pageSize;
        }

        // The state changes only after the last page is confirmed, so a page that is never
        // acknowledged keeps this state running.
        if (context.IsDownloadCompleted)
        {
            // The report at the top of each run comes before the send, so this one marks the
            // finished transfer.
            context.DownloadProgress?.Report(new FirmwareDownloadProgress(FirmwareDownloadStage.Downloading, 1));
            context.State = new StartingState();
        }
    }

    public override string ToString()
    {
        return nameof(DownloadingState);
    }
}
