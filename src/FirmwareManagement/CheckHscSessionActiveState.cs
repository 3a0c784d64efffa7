/*
* Decides whether the secure session has to be left first. When the host-secure client reports an
* active session, the serial number and date from the reply are used to derive a DKey for the
* later secure commands. Otherwise the download starts at once.
*/
using System;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Net.Amc.Communications.HostSecure;

namespace Ixdalin.Net.Amc.Communications.FirmwareManagement
{
    /// <summary>
    /// Verifies whether a host secure session is already in place or not:
    /// 1. If the session is active, the system derivates the D key from the device response
    /// and moves to get the session identifier;
    /// 2. Otherwise the download starts.
    /// </summary>
    internal sealed class CheckHscSessionActiveState : IDownloading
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

            // The reply supplies the serial number and date that the D key is derived from; it is
            // used only when a session answered.
            var (isHscSessionActive, osUpgradeReply) = await context.HostSecureClient.IsHscSessionActiveAsync(cancellationToken).ConfigureAwait(false);

            if (isHscSessionActive)
            {
                // A new HostSecureContext replaces any earlier one; GetSessionIdState and
                // SwitchUnsecureState read its DKey.
                context.HostSecureContext = new HostSecureContext
                {
                    DKey = context.HostSecureClient.HostSecureDKeyGenerator.Generate(
                        osUpgradeReply.SerialNumber, osUpgradeReply.Date)
                };
                // An active session must first be identified and switched to unsecure mode;
                // without a session the download begins right away.
                context.State = new GetSessionIdState();
            }
            else
            {
                context.State = new DownloadingState();
            }
        }

        /// <summary>
        /// Gets the state as text presentation.
        /// </summary>
        public override string ToString() => $"{nameof(CheckHscSessionActiveState)}";
    }
}
