using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Net.Amc.Communications.AccessManagement;
using Ixdalin.Net.Amc.Communications.Extensions;

namespace Ixdalin.Net.Amc.Communications.FirmwareManagement
{
    /// <summary>
    /// Does the following operations:
    /// 1. Gets the flash data block from the upgrade data and send it;
    /// 2. Increments the current page;
    /// 3. Moves to the starting state once all data is sent.
    /// </summary>
    internal sealed class DownloadingState : IDownloading
    {
        private const string _downloadReplyPacketType = "q2"; // Confirm the write of a flash page
        private const string _downloadRequestPacketType = "l9"; // Send data block

        /// <summary>
        /// Executes the logic required in the current state.
        /// </summary>
        /// <param name="context">State context.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="context"/> is null.</exception>
        public async Task ExecuteAsync(FirmwareDownloadContext context, CancellationToken cancellationToken)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            context.DownloadProgress?.Report(new FirmwareDownloadProgress(FirmwareDownloadStage.Downloading, context.Progress));

            // Pages hold at most 512 bytes; for example, 1300 bytes are sent as 512, 512 and 276.
            int pageSize = Math.Min(context.BytesRemaining, 512);

            byte[] bytesToSend = await context.Firmware.GetDataBlockAsync(context.BytesSent, pageSize, cancellationToken)
                                                       .ConfigureAwait(false);

            // The page is carried as ASCII text, so any byte above 0x7F becomes '?' on the wire.
            string data = Encoding.ASCII.GetString(bytesToSend, 0, pageSize);
            var whenResponseReceived = context.AccessClientSession.Client.WhenPacketReceived.Where(
            p => string.Equals(p.Type, _downloadReplyPacketType, StringComparison.InvariantCulture));

            // The header is the page number, "0000", then the page number again, each to four
            // digits; for example, page 7 gives "000700000007".
            string dataText = $"{context.CurrentPage:d04}0000{context.CurrentPage:d04}{data}";
            var osMessageRequest = context.AccessClientSession.Client.AccessPacketCreator.CreatePacket(
                _downloadRequestPacketType,
                dataText);

            var response = await context.AccessClientSession.Client.ResendUntilReplyAvailableAsync(
                osMessageRequest,
                whenResponseReceived,
                cancellationToken);

            // The counters move only when the device confirms this exact page; otherwise the state
            // stays unchanged and the same page is sent again on the next run.
            if (context.CurrentPage == response.FirmwareAcknowledgedPage())
            {
                context.CurrentPage++;
                context.BytesSent += pageSize;
                context.BytesRemaining -= pageSize;
            }

            // The state changes only after the last page is confirmed, so a page that is never
            // acknowledged keeps this state running.
            if (context.IsDownloadCompleted)
            {
                context.DownloadProgress?.Report(new FirmwareDownloadProgress(FirmwareDownloadStage.Downloading, 1));

                context.State = new StartingState();
            }
        }

        /// <summary>
        /// Gets the state as text presentation.
        /// </summary>
        public override string ToString() => $"{nameof(DownloadingState)}";
    }
}
