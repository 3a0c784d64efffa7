/*
 * Runs one step of the firmware download state machine. It sends an "os" request packet and waits
 * for a reply whose type passes the filter below. It then sets the next state in context.State
 * without running it. Only an "sL" reply whose parsed data has the U flag set leads to
 * UpdateWaitingState, after an UpdateWaiting progress report. Every other reply that passes the
 * filter leads to VerifyingState.
 */
using Ixdalin.Net.Amc.Communications.AccessManagement;
using Ixdalin.Net.Amc.Communications.Extensions;
using System;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.Net.Amc.Communications.FirmwareManagement
{
    internal class UpdatingState : IDownloading
    {
        private const string _osTelegramRequestPacketType = "os"; 
        /// <summary>
        /// The pattern is unanchored, so any reply type that contains an "s" followed by any
        /// character passes, such as "sL" or "os"; packets without that are ignored while waiting.
        /// </summary>
        private static readonly Regex _osTelegramReplyPacketTypeRegex = new Regex(@"s.");

        public async Task ExecuteAsync(FirmwareDownloadContext context, CancellationToken cancellationToken)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            // Request OS telegram.
            IObservable<IAccessPacket> responseObservable = context.AccessClientSession.Client.WhenPacketReceived
                .Where(p => _osTelegramReplyPacketTypeRegex.IsMatch(p.Type));

            IAccessPacket sendPacket = context.AccessClientSession.Client.AccessPacketCreator.CreatePacket(
                _osTelegramRequestPacketType,
                null);

            IAccessPacket osTelegramReplyPacket = await context.AccessClientSession.Client.ResendUntilReplyAvailableAsync(
                sendPacket,
                responseObservable,
                cancellationToken).ConfigureAwait(false);

            // The telegram can be Success or Failure.
            if (osTelegramReplyPacket.Type.Equals("sL", StringComparison.InvariantCulture))
            {
                // Only an "sL" reply is parsed, from its type and data, to read the U flag.
                OsTelegramReply osTelegramReply = new OsTelegramReply(osTelegramReplyPacket.Type, osTelegramReplyPacket.Data);

                // Still in U-flag mode.
                if (osTelegramReply.HasUFlag)
                {
                    // DownloadProgress is optional, so with none set no progress is reported.
                    context.DownloadProgress?.Report(new FirmwareDownloadProgress(FirmwareDownloadStage.UpdateWaiting));

                    context.State = new UpdateWaitingState();
                }
                else
                {
                    context.State = new VerifyingState();
                }
            }
            else
            {
                // A type other than "sL" goes straight to verification and its data is never
                // parsed.
                context.State = new VerifyingState();
            }
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return nameof(UpdatingState);
        }
    }
}
