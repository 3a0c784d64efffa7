/*
* Tells the device that all pages are sent. It reports the Starting stage, sends an l9 request
* carrying the page count, and moves to StartWaitingState without waiting for a reply.
*/
using System;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Net.Amc.Communications.AccessManagement;
using Ixdalin.Net.Amc.Communications.Extensions;

namespace Ixdalin.Net.Amc.Communications.FirmwareManagement
{
    /// <summary>
    /// Send the start message and move to awaiting for operation state.
    /// </summary>
    internal sealed class StartingState : IDownloading
    {
        private const string _startRequestPacketType = "l9"; // Request start download on the Bootloader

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

            // StartingFirmware is reported before the start request is sent.
            context.DownloadProgress?.Report(new FirmwareDownloadProgress(FirmwareDownloadStage.StartingFirmware));

            // The start request gives the page count, "0001", then the count again; for example, 3
            // pages give "000300010003".
            string data = $"{context.NumberOfPages:d04}0001{context.NumberOfPages:d04}";

            var startRequest = context.AccessClientSession.Client.AccessPacketCreator.CreatePacket(
                                                                  _startRequestPacketType,
                                                                  data);

            // This is sent once with no reply awaited, because the device restarts into the new
            // firmware.
            await context.AccessClientSession.Client.SendAsync(
                                                        startRequest,
                                                        cancellationToken)
                                                    .ConfigureAwait(false);

            // Page count, 0001, then the page count again; 42 pages gives "004200010042".
            context.State = new StartWaitingState();
        }

        /// <summary>
        /// Gets the state as text presentation.
        /// </summary>
        public override string ToString() => $"{nameof(StartingState)}";
    }
}
