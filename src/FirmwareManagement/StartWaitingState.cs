/*
* Pauses, five seconds by default or two when PreReconnectingState loops back, then hands over to
* PreReconnectingState. A cancelled token ends the pause with an exception and no state change.
*/
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.Net.Amc.Communications.FirmwareManagement
{
    /// <summary>
    /// After the initialization time, move to PreReconnectingState state.
    /// </summary>
    internal sealed class StartWaitingState : IDownloading
    {
        private readonly TimeSpan _waitTimeSpan;

        /// <summary>
        /// Creates a new instance of <see cref="StartWaitingState"/>.
        /// </summary>
        public StartWaitingState()
            : this(TimeSpan.FromSeconds(5))
        {
        }
        /// <summary>
        /// Creates a new instance of <see cref="StartWaitingState"/>.
        /// </summary>
        /// <param name="waitTimeSpan">Defines the amount of time to wait before going to the next state.</param>
        public StartWaitingState(TimeSpan waitTimeSpan)
        {
            _waitTimeSpan = waitTimeSpan;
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

            // This gives the device time to boot the new firmware before it is checked;
            // cancellation ends the wait early.
            await Task.Delay(_waitTimeSpan, cancellationToken).ConfigureAwait(false);

            context.State = new PreReconnectingState();
        }

        /// <summary>
        /// Gets the state as text presentation.
        /// </summary>
        public override string ToString() => $"{nameof(StartWaitingState)}";
    }
}
