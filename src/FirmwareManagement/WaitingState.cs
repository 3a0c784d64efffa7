namespace Ixdalin.Net.Amc.Communications.FirmwareManagement;

/// <summary>
/// This class represents the waiting state which is required after firmware download.
/// </summary>
internal sealed class WaitingState : IDownloading
{
    /// <summary>
    /// Five seconds is used unless a non-zero wait is passed in.
    /// </summary>
    private readonly TimeSpan _minFirmwareStartTime = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Initializes a new instance of the <see cref="WaitingState"/> class.
    /// </summary>
    /// <param name="waitTimeSpan">Represents the wait before moving to the reconnecting state.</param>
    public WaitingState(TimeSpan waitTimeSpan = default)
    {
        // A zero TimeSpan equals default, so it cannot select "no wait"; it falls back to five
        // seconds.
        if (waitTimeSpan != default(TimeSpan))
        {
            _minFirmwareStartTime = waitTimeSpan;
        }
    }

    /// <inheritdoc/>
    public async Task ExecuteAsync(FirmwareDownloadContext context, CancellationToken cancellationToken)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        // Cancellation throws here, so the state is not advanced to reconnecting.
        await Task.Delay(_minFirmwareStartTime, cancellationToken).ConfigureAwait(false);

        context.State = new ReconnectingState();
    }

    /// <inheritdoc/>
    public override string ToString() => "WaitingState";
}
