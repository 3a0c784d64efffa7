/*
* Checks that the device answers after its restart. It sends an os request with no content and
* resends until an sF reply arrives; only then does it move to DownloadingState.
*/
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Net.Amc.Communications.AccessManagement;
using Ixdalin.Net.Amc.Communications.Extensions;

namespace Ixdalin.Net.Amc.Communications.FirmwareManagement
{
    /// <summary>
    /// Checks if the bootloader is active or not active:
    /// 1. Sends an OS telegram to the device;
    /// 2. If the device responds to the OS telegram;
    ///    meaning the bootloader is active and starts the download state.
    /// </summary>
    internal sealed class CheckBootloaderActiveState : IDownloading
    {
        private const string _osTelegramRequestPacketType = "os";
        private const string _osTelegramReplyPacketType = "sF";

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

            // The reply filter is built before sending, so a fast reply is not missed.
            var whenResponseReceived = context.AccessClientSession.Client.WhenPacketReceived.Where(
                p => string.Equals(p.Type, _osTelegramReplyPacketType, StringComparison.InvariantCulture));

            // Say hello to device
            var osMessageRequest = context.AccessClientSession.Client.AccessPacketCreator.CreatePacket(
            _osTelegramRequestPacketType,
            data: null);

            var response = await context.AccessClientSession.Client.ResendUntilReplyAvailableAsync(
            osMessageRequest,
            whenResponseReceived,
            cancellationToken);

            // With no reply the state is kept and the check repeats on the next run.
            if (response != null)
            {
                // If no reply object comes back, context.State stays on this state.
                context.State = new DownloadingState();
            }
        }

        /// <summary>
        /// Gets the state as text presentation.
        /// </summary>
        public override string ToString() => $"{nameof(CheckBootloaderActiveState)}";
    }
}
