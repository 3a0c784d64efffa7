/*
 * Request and reply over a lossy transport: the request is sent, then sent again every interval
 * until the first reply arrives, which is returned. Cancellation throws OperationCanceledException.
 */
namespace Ixdalin.Net.Amc.Communications.Extensions;

using System.Reactive.Threading.Tasks;

using System.Reactive.Linq;

internal static class PacketSenderExtensions
{
    public static Task<TReply> ResendUntilReplyAvailableAsync<TPacket, TReply>(
        this IPacketSender<TPacket> sender,
        TPacket packet,
        IObservable<TReply> replies,
        CancellationToken cancellationToken)
    {
        return sender.ResendUntilReplyAvailableAsync(packet, DefaultTimeIntervals.Repeat, replies, cancellationToken);
    }

    public static async Task<TReply> ResendUntilReplyAvailableAsync<TPacket, TReply>(
        this IPacketSender<TPacket> sender,
        TPacket packet,
        TimeSpan interval,
        IObservable<TReply> replies,
        CancellationToken cancellationToken)
    {
        if (sender == null)
        {
            throw new ArgumentNullException(nameof(sender));
        }

        if (replies == null)
        {
            throw new ArgumentNullException(nameof(replies));
        }

        // The subscription is made before the first send, so a fast reply is not missed.
        var reply = replies.FirstAsync().ToTask(cancellationToken);
        while (true)
        {
            await sender.SendAsync(packet, cancellationToken).ConfigureAwait(false);
            if (await Task.WhenAny(reply, Task.Delay(interval, cancellationToken)).ConfigureAwait(false) == reply)
            {
                return await reply.ConfigureAwait(false);
            }

            cancellationToken.ThrowIfCancellationRequested();
        }
    }
}
