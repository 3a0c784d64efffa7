/*
 * Closes the secure session by sending SwitchUnsecure with the stored session identifier and DKey,
 * resending until a response to that command arrives. Only an OkCommandResponse leads on to
 * ColdStartState.
 */
using System;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Net.Amc.Communications.Extensions;
using Ixdalin.Net.Amc.Communications.HostSecure;

namespace Ixdalin.Net.Amc.Communications.FirmwareManagement;

/// This command is used for tell the device to switch unsecure mode and logout from Host Secure Service.
internal sealed class SwitchUnsecureState : IDownloading
{
    public async Task ExecuteAsync(FirmwareDownloadContext context, CancellationToken cancellationToken)
    {
        if (context == null) throw new ArgumentNullException(nameof(context));
        // GetSessionIdState must have run first; it always stores an identifier, even if that is
        // EmergencySid.
        if (context.HostSecureContext?.SessionIdentifier == null) throw new InvalidOperationException("Session identifier is null.");

        var key = new HostSecureKey(HostSecureKeyEnum.DKEY, context.HostSecureContext.DKey);
        var switchUnsecureCommand = new SwitchUnsecureCommand(context.HostSecureContext.SessionIdentifier, context.HostSecureClient.SaltGenerator, key);
        // Responses are matched by command code, so any answer to SWITCHUNSECURE ends the
        // resending, whether it is OK or not.
        IObservable<IHostSecureCommandResponse> switchUnsecureCommandResponseObservable = context.HostSecureClient.WhenPacketReceived.Where(cr => cr.Command == (uint)HostSecureCommandType.SWITCHUNSECURE);

        IHostSecureCommandResponse result = await context.HostSecureClient.ResendUntilReplyAvailableAsync(switchUnsecureCommand, DefaultTimeIntervals.HscRepeatInterval, switchUnsecureCommandResponseObservable, cancellationToken).ConfigureAwait(false);
        // Any other response leaves context.State on this state.
        if (result is OkCommandResponse)
        {
            context.State = new ColdStartState();
        }
    }

    public override string ToString()
    {
        return nameof(SwitchUnsecureState);
    }
}
