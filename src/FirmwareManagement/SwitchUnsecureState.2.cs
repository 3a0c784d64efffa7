using System;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Net.Amc.Communications.Extensions;
using Ixdalin.Net.Amc.Communications.HostSecure;

namespace Ixdalin.Net.Amc.Communications.FirmwareManagement
{
    /// <summary>
    /// This command is used for tell the device to switch unsecure mode and logout from Host Secure Service.
    /// </summary>
    internal sealed class SwitchUnsecureState : IDownloading
    {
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

            // A null identifier here means GetSessionIdState was skipped; the switch command needs
            // it.
            if (context.HostSecureContext?.SessionIdentifier == null)
            {
                throw new InvalidOperationException("Session identifier is null.");
            }

            var hscKey = new HostSecureKey(LocalInterface.HostSecureOsUpgrade, context.HostSecureContext.DKey);
            var cmd = new SwitchUnsecureCommand(context.HostSecureContext.SessionIdentifier, context.HostSecureClient.SaltGenerator, hscKey);

            // Any reply with the SwitchUnsecured command number ends the resend loop; only an OK
            // moves on, and anything else repeats this state.
            var whenResponseReceived = context.HostSecureClient.WhenPacketReceived.Where(cr => cr.Command == (int)LocalInterface.SwitchUnsecured);

            var swUnsecureResponse = await context.HostSecureClient.ResendUntilReplyAvailableAsync(
                cmd,
                DefaultTimeIntervals.HscRepeatInterval,
                whenResponseReceived,
                cancellationToken);

            if (swUnsecureResponse is OkCommandResponse)
            {
                context.State = new ColdStartState();
            }
        }

        /// <summary>
        /// Gets the state as text presentation.
        /// </summary>
        public override string ToString() => $"{nameof(SwitchUnsecureState)}";
    }
}
