using System;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Net.Amc.Communications.Extensions;
using Ixdalin.Net.Amc.Communications.HostSecure;

namespace Ixdalin.Net.Amc.Communications.FirmwareManagement
{
    /// <summary>
    /// Sends a GetSessionId Host Secure command on the Host Secure channel and if the command was:
    /// 1. Successfull, stores in the context the session identifier returned from the device; or
    /// 2. Not successfull (rejected or timeout), change the session identifier to be the emergency one.
    /// </summary>
    internal sealed class GetSessionIdState : IDownloading
    {
        private readonly TimeSpan _hscReplyWaitInterval;

        /// <summary>
        /// Creates a new instance of <see cref="GetSessionIdState"/>.
        /// </summary>
        public GetSessionIdState()
            : this(DefaultTimeIntervals.HscReplyWaitInterval)
        {
        }

        /// <summary>
        /// Creates a new instance of <see cref="GetSessionIdState"/>.
        /// </summary>
        /// <param name="hscReplyWaitInterval">Time to wait for Host Secure reply from the device.</param>
        public GetSessionIdState(TimeSpan hscReplyWaitInterval)
        {
            _hscReplyWaitInterval = hscReplyWaitInterval;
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

            // This needs the D key set by CheckHscSessionActiveState; reaching this state any
            // other way leaves HostSecureContext null.
            var hscKey = new HostSecureKey(LocalInterface.HostSecureOsUpgrade, context.HostSecureContext.DKey);
            var cmd = new GetSessionIdCommand(context.HostSecureClient.SaltGenerator, hscKey);

            using CancellationTokenSource timeoutCancelTokenSource = new CancellationTokenSource(_hscReplyWaitInterval);
            using CancellationTokenSource linkedCancelTokenSource =
                CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCancelTokenSource.Token);

            // A reject counts as a reply too, so the loop stops on it instead of resending until
            // the timeout.
            var whenResponseReceived = context.HostSecureClient.WhenPacketReceived.Where(SidPredicate());

            try
            {
                var cmdResponse = await context.HostSecureClient.ResendUntilReplyAvailableAsync(
                        cmd,
                        DefaultTimeIntervals.HscRepeatInterval,
                        whenResponseReceived,
                        linkedCancelTokenSource.Token);

                switch (cmdResponse)
                {
                    case RejectCommandResponse:
                    {
                        // A reject falls back to the emergency identifier, so the session can
                        // still be switched off.
                        context.HostSecureContext.SessionIdentifier = HostSecureHelper.EmergencySid;
                        context.State = new SwitchUnsecureState();
                        break;
                    }
                    case SessionIdentifierCommandResponse sessionIdentifierResponse:
                    {
                        context.HostSecureContext.SessionIdentifier = sessionIdentifierResponse.SessionId;
                        context.State = new SwitchUnsecureState();
                        break;
                    }
                    default:
                    {
                        throw new InvalidOperationException("Invalid command response");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                context.HostSecureContext.SessionIdentifier = HostSecureHelper.EmergencySid;
                context.State = new SwitchUnsecureState();
            }
        }

        /// <summary>
        /// Gets the state as text presentation.
        /// </summary>
        public override string ToString() => $"{nameof(GetSessionIdState)}";

        /// <summary>
        /// Gets the valid state for progessing if the predicate matches which host secure response has been accepted.
        /// </summary>
        /// <returns>Function that operates on Host Secure response, returning the match state.</returns>
        private static Func<IHostSecureCommandResponse, bool> SidPredicate()
        {
            return cr => cr is SessionIdentifierCommandResponse || cr is RejectCommandResponse;
        }
    }
}
