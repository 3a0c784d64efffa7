namespace Ixdalin.Net.Amc.Communications.Extensions;

using Ixdalin.Net.Amc.Communications.Layers.Multiplex;

/// <summary>
/// This class represents the extensions class for the multiplex layer.
/// </summary>
internal static class MultiplexLayerExtensions
{
    /// <summary>
    /// Resends until the cancellation token is cancelled.
    /// </summary>
    /// <param name="layer">The communication layer.</param>
    /// <param name="multiplexPacket">The multiplexed packet.</param>
    /// <param name="delay">The resend delay.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The awaitable task.</returns>
    public static async Task ResendUntilCanceledAsync(this IMultiplexLayer layer, MultiplexPacket multiplexPacket, TimeSpan delay, CancellationToken cancellationToken)
    {
        if (layer == null)
        {
            throw new ArgumentNullException(nameof(layer));
        }

        if (multiplexPacket == null)
        {
            throw new ArgumentNullException(nameof(multiplexPacket));
        }

        try
        {
            // The packet is sent at once, then every delay interval, until the token is cancelled.
            while (!cancellationToken.IsCancellationRequested)
            {
                await layer.SendAsync(multiplexPacket, cancellationToken).ConfigureAwait(false);
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (TaskCanceledException)
        {
        }
    }
}
