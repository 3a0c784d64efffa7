/*
 * Probes a device over a plain transport layer. SmartSec: the SDEB "os" packet with the data
 * "UPGRADE?" is sent, and resent, until the device answers "UPGRADE!"; a device that stays silent
 * does not support it. HSC session: the same probe; a device answers it with an OsUpgradeReply frame,
 * which tells whether it has an HSC session and gives its serial number and date.
 */
namespace Ixdalin.Net.Amc.Communications.Extensions;

using System.Reactive.Linq;
using System.Text;
using Ixdalin.Net.Amc.Communications.AccessManagement;
using Ixdalin.Net.Amc.Communications.HostSecure;
using Ixdalin.Net.Amc.Communications.Layers.Transport;

internal static class TransportLayerExtensions
{
    /// <summary>
    /// How often the SmartSec probe is sent, one repeat interval apart, before the device counts as silent.
    /// </summary>
    private const int _smartSecProbeCount = 3;

    private static readonly byte[] _smartSecReply = Encoding.ASCII.GetBytes("UPGRADE!");

    public static async Task<bool> IsSmartSecSupportedAsync(this ITransportLayer transportLayer, CancellationToken cancellationToken)
    {
        if (transportLayer == null)
        {
            throw new ArgumentNullException(nameof(transportLayer));
        }

        var probe = new SdebPacketSerializer().Serialize(OsUpgradeReply.Request);
        using var silence = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        silence.CancelAfter(TimeSpan.FromTicks(DefaultTimeIntervals.Repeat.Ticks * _smartSecProbeCount));
        try
        {
            await transportLayer.ResendUntilReplyAvailableAsync(
                probe,
                transportLayer.WhenPacketReceived.Where(result => result.ReceivedBytes.AsSpan().SequenceEqual(_smartSecReply)),
                silence.Token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }

    /// <summary>
    /// Sends the OS upgrade probe until an OsUpgradeReply frame arrives; a device that stays silent
    /// for as long as the SmartSec probe waits has no HSC session.
    /// </summary>
    public static async Task<(bool IsHscSessionActive, OsUpgradeReply OsUpgradeReply)> IsHscSessionActiveAsync(this ITransportLayer transportLayer, CancellationToken cancellationToken)
    {
        if (transportLayer == null)
        {
            throw new ArgumentNullException(nameof(transportLayer));
        }

        var serializer = new SdebPacketSerializer();
        using var silence = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        silence.CancelAfter(TimeSpan.FromTicks(DefaultTimeIntervals.Repeat.Ticks * _smartSecProbeCount));
        try
        {
            var reply = await transportLayer.ResendUntilReplyAvailableAsync(
                serializer.Serialize(OsUpgradeReply.Request),
                transportLayer.WhenPacketReceived.Select(result => result.ReceivedBytes).Where(OsUpgradeReply.IsReplyFrame),
                silence.Token).ConfigureAwait(false);
            return OsUpgradeReply.FromPacket(serializer.Deserialize(reply, 0, reply.Length));
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return (false, OsUpgradeReply.Unknown);
        }
    }
}
