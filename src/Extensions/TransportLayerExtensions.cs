/*
 * Probes a device over a plain transport layer. SmartSec: the SDEB "os" packet with the data
 * "UPGRADE?" is sent, and resent, until the device answers "UPGRADE!"; a device that stays silent
 * does not support it.
 */
namespace Ixdalin.Net.Amc.Communications.Extensions;

using System.Reactive.Linq;
using System.Text;
using Ixdalin.Net.Amc.Communications.AccessManagement;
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

        var probe = new SdebPacketSerializer().Serialize(new SdebPacket(0, 1, "os", "UPGRADE?", SdebPacket.PacketOptions.None));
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

}
