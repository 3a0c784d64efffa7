/*
 * Checks that the device answers after its restart. It sends an os request with no content and
 * resends until an sF reply arrives; only then does it move to DownloadingState.
 */
using System;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Net.Amc.Communications.AccessManagement;
using Ixdalin.Net.Amc.Communications.Extensions;

namespace Ixdalin.Net.Amc.Communications.FirmwareManagement;

internal sealed class CheckBootloaderActiveState : IDownloading
{
    private const string _osTelegramRequestPacketType = "os";
    private const string _osTelegramReplyPacketType = "sF";

    public async Task ExecuteAsync(FirmwareDownloadContext context, CancellationToken cancellationToken)
    {
        if (context == null) throw new ArgumentNullException(nameof(context));
        IObservable<IAccessPacket> osTelegramReplyObservable = context.AccessClientSession.Client.WhenPacketReceived
            .Where(p => string.Equals(p.Type, _osTelegramReplyPacketType, StringComparison.InvariantCulture));

        IAccessPacket osTelegramRequestPacket = context.AccessClientSession.Client.AccessPacketCreator.CreatePacket(_osTelegramRequestPacketType, null);
        IAccessPacket result = await context.AccessClientSession.Client.ResendUntilReplyAvailableAsync(osTelegramRequestPacket, osTelegramReplyObservable, cancellationToken).ConfigureAwait(false);
        // If no reply object comes back, context.State stays on this state.
        if (result != null)
        {
            context.State = new DownloadingState();
        }
    }

    public override string ToString()
    {
        return nameof(CheckBootloaderActiveState);
    }
}
