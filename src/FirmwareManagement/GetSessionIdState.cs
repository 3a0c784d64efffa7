/*
 * Requests a session identifier over the secure channel, signed with the DKey derived earlier, so
 * that the secure session can be closed. A SessionIdentifier is always stored and
 * SwitchUnsecureState always follows. The identifier is the real one from a
 * SessionIdentifierCommandResponse, or HostSecureHelper.EmergencySid after a rejection or a
 * timeout.
 */
using System;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Net.Amc.Communications.Extensions;
using Ixdalin.Net.Amc.Communications.HostSecure;

namespace Ixdalin.Net.Amc.Communications.FirmwareManagement;

/// Sends a GetSessionId Host Secure command on the Host Secure channel and if the command was:
/// 1. Successfull, stores in the context the session identifier returned from the device; or
/// 2. Not successfull (rejected or timeout), change the session identifier to be the emergency one.
internal sealed class GetSessionIdState : IDownloading
{
    private readonly TimeSpan _hscReplyWaitInterval;
    public GetSessionIdState() : this(DefaultTimeIntervals.HscReplyWaitInterval)
    {
    }

    /// <param name="hscReplyWaitInterval">Time to wait for Host Secure reply from the device.</param>
    /// Creates a new instance of <see cref="GetSessionIdState"/>.
    public GetSessionIdState(TimeSpan hscReplyWaitInterval)
    {
        _hscReplyWaitInterval = hscReplyWaitInterval;
	}

    public async Task ExecuteAsync(FirmwareDownloadContext context, CancellationToken cancellationToken)
    {
        if (context == null) throw new ArgumentNullException(nameof(context));

        var key = new HostSecureKey(HostSecureKeyEnum.DKEY, context.HostSecureContext.DKey);
        var getSessionIdCommand = new GetSessionIdCommand(context.HostSecureClient.SaltGenerator, key);

        //When AMC is in bad state and the bootloader is already active,
        //There will be a timeout for HSC session reply.
        //Proceed to perform firmware download with classic communication if there's a timeout for this step
        using var timeoutCancelTokenSource = new CancellationTokenSource(_hscReplyWaitInterval);
        // The linked token fires on either the caller's cancellation or the reply timeout, which
        // defaults to DefaultTimeIntervals.HscReplyWaitInterval.
        using var linkedCancelTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCancelTokenSource.Token);
        IObservable<IHostSecureCommandResponse> getSessionIdCommandResponseObservable = context.HostSecureClient.WhenPacketReceived.Where(SidPredicate());
        try
        {
            // The command is resent every HscRepeatInterval until a matching response arrives or
            // the linked token fires.
            IHostSecureCommandResponse getSessionIdReply = await context.HostSecureClient.ResendUntilReplyAvailableAsync(getSessionIdCommand, DefaultTimeIntervals.HscRepeatInterval, getSessionIdCommandResponseObservable, linkedCancelTokenSource.Token).ConfigureAwait(false);
            switch (getSessionIdReply)
            {
                case RejectCommandResponse:
                    // A rejection still allows the secure session to be left, with EmergencySid
                    // used in place of a real identifier.
                    context.HostSecureContext.SessionIdentifier = HostSecureHelper.EmergencySid;
                    context.State = new SwitchUnsecureState();
                    return;

                case SessionIdentifierCommandResponse getSessionIdResponse:
                    context.HostSecureContext.SessionIdentifier = getSessionIdResponse.SessionId;
                    context.State = new SwitchUnsecureState();
                    return;
            }

            throw new InvalidOperationException("Invalid command response");
        }
        catch (OperationCanceledException)
        {
            // This catch also runs when the caller's own token is cancelled, because the linked
            // token carries it; the state still moves on to SwitchUnsecureState.
            context.HostSecureContext.SessionIdentifier = HostSecureHelper.EmergencySid;
            context.State = new SwitchUnsecureState();
            return;
        }

    }

    public override string ToString()
    {
        return nameof(GetSessionIdState);
    }

    /// <summary>
    /// Narrows the response stream to the two outcomes handled by the switch above.
    /// </summary>
    private static Func<IHostSecureCommandResponse, bool> SidPredicate()
    {
        return cr =>
            cr is SessionIdentifierCommandResponse ||
            cr is RejectCommandResponse;
    }
}
