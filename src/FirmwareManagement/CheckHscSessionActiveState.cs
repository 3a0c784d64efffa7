/*
 * Decides whether the secure session has to be left first. When the host-secure client reports an
 * active session, the serial number and date from the reply are used to derive a DKey for the
 * later secure commands. Otherwise the download starts at once.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Net.Amc.Communications.HostSecure;

namespace Ixdalin.Net.Amc.Communications.FirmwareManagement;

internal sealed class CheckHscSessionActiveState : IDownloading
{
    public async Task ExecuteAsync(FirmwareDownloadContext context, CancellationToken cancellationToken)
    {
        if (context == null) throw new ArgumentNullException(nameof(context));

        (bool success, OsUpgradeReply upgradeReply) = await context.HostSecureClient.IsHscSessionActiveAsync(cancellationToken).ConfigureAwait(false);

        if (success)
        {
            // A new HostSecureContext replaces any earlier one; GetSessionIdState and
            // SwitchUnsecureState read its DKey.
            context.HostSecureContext = new HostSecureContext
            {
                DKey = context.HostSecureClient.HostSecureDKeyGenerator.Generate(upgradeReply.SerialNumber, upgradeReply.Date)
            };

            context.State = new GetSessionIdState();
        }
        else
        {
            context.State = new DownloadingState();
        }
    }

    public override string ToString()
    {
        return nameof(CheckHscSessionActiveState);
    }
}
