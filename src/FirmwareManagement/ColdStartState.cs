/*
 * Asks the device to restart by sending an l9 request with fixed content and resending until a q2
 * reply arrives. After the reply it waits, five seconds by default, then moves to
 * CheckBootloaderActiveState.
 */
using System;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Net.Amc.Communications.AccessManagement;
using Ixdalin.Net.Amc.Communications.Extensions;

namespace Ixdalin.Net.Amc.Communications.FirmwareManagement;

internal sealed class ColdStartState : IDownloading
{
    private const string _coldStartRequestPacketType = "l9";
    private const string _coldStartReplyPacketType = "q2";
    private readonly TimeSpan _waitTimeSpan;

    public ColdStartState()
        : this(TimeSpan.FromSeconds(5))
    {
    }

    public ColdStartState(TimeSpan waitTimeSpan)
    {
        _waitTimeSpan = waitTimeSpan;
    }

    public async Task ExecuteAsync(FirmwareDownloadContext context, CancellationToken cancellationToken)
    {
        if (context == null) throw new ArgumentNullException(nameof(context));

        IObservable<IAccessPacket> coldStartReplyObservable = context.AccessClientSession.Client.WhenPacketReceived
            .Where(p => string.Equals(p.Type, _coldStartReplyPacketType, StringComparison.InvariantCulture));

        // Same request and reply types as a download page; only the fixed content differs.
        IAccessPacket coldStartRequestPacket = context.AccessClientSession.Client.AccessPacketCreator.CreatePacket(_coldStartRequestPacketType, "000000020000");
        IAccessPacket result = await context.AccessClientSession.Client.ResendUntilReplyAvailableAsync(coldStartRequestPacket, coldStartReplyObservable, cancellationToken).ConfigureAwait(false);
        if (result != null)
        {
            // The delay gives the device time to restart before it is polled; a cancelled token
            // ends the wait with an exception.
            await Task.Delay(_waitTimeSpan, cancellationToken).ConfigureAwait(false);
            context.State = new CheckBootloaderActiveState();
        }
    }

    public override string ToString()
    {
        return nameof(ColdStartState);
    }
}
