/*
* Asks the device to restart by sending an l9 request with fixed content and resending until a q2
* reply arrives. After the reply it waits, five seconds by default, then moves to
* CheckBootloaderActiveState.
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
    /// Send the cold start and awaits for some time:
    /// 1. Sends a cold start command and awaits for response;
    /// 2. If the device responded, waits for some time and moves for Check Bootloader Active State.
    /// </summary>
    internal sealed class ColdStartState : IDownloading
    {
        private const string _coldStartRequestPacketType = "l9"; // Cold start request
        private const string _coldStartReplyPacketType = "q2"; // Cold start reply

        private readonly TimeSpan _waitTimeSpan;

        /// <summary>
        /// Creates a new instance of <see cref="ColdStartState"/>.
        /// </summary>
        public ColdStartState()
            : this(TimeSpan.FromSeconds(5))
        {
        }

        /// <summary>
        /// Creates a new instance of <see cref="ColdStartState"/>.
        /// </summary>
        /// <param name="waitTimeSpan">Defines the amount of time to wait before going to the next state.</param>
        public ColdStartState(TimeSpan waitTimeSpan)
        {
            _waitTimeSpan = waitTimeSpan;
        }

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
            // The cold start uses the same request and reply types as the page download, so the
            // reply is told apart only by the state machine's order.
            var whenResponseReceived = context.AccessClientSession.Client.WhenPacketReceived.Where(
                p => string.Equals(p.Type, _coldStartReplyPacketType, StringComparison.InvariantCulture));

            // Send OS Command with resetMode = 0x02: Cold Start
            var coldStartRequest = context.AccessClientSession.Client.AccessPacketCreator.CreatePacket(
            _coldStartRequestPacketType,
            "000000020000"); // Send CS via SR0

            var response = await context.AccessClientSession.Client.ResendUntilReplyAvailableAsync(
            coldStartRequest,
            whenResponseReceived,
            cancellationToken);

            // With no reply the state is kept and the cold start is sent again on the next
            // run.
            if (response != null)
            {
                // The device needs time to restart before the bootloader can answer the os
                // telegram; cancellation cuts the wait short.
                await Task.Delay(_waitTimeSpan, cancellationToken).ConfigureAwait(false);

                context.State = new CheckBootloaderActiveState();
            }
        }

        /// <summary>
        /// Gets the state as text presentation.
        /// </summary>
        public override string ToString() => $"{nameof(ColdStartState)}";
    }
}
