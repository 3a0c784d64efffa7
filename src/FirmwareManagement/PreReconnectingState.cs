/*
* After the restart, asks the device whether it supports SmartSec and compares that with the
* image's header flag. A match leads to ReconnectingState. A mismatch waits two seconds in
* StartWaitingState and returns here, repeating until the two match or the token is cancelled.
*/
using System;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.Net.Amc.Communications.FirmwareManagement
{
    /// <summary>
    /// This state checks the requirements before start the device connecting state.
    /// </summary>
    internal sealed class PreReconnectingState : IDownloading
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

            var isSmartSecSupported = await context.DeviceCapabilityClient.IsSmartSecSupportedAsync(cancellationToken)
                                                                           .ConfigureAwait(false);

            // When the device's SmartSec support already matches the new firmware, no service
            // restart is expected and reconnecting starts at once.
            if (isSmartSecSupported == context.Firmware.Metadata.IsSmartSecSupported)
            {
                context.State = new ReconnectingState();
            }
            else
            {
                // Since the device must restart services to enable/disable RTSPS,
                // the re-connection should happen after a small delay.

                var waitTime = TimeSpan.FromSeconds(2);
                // The 2-second wait is passed in and replaces StartWaitingState's default 5
                // seconds; PreReconnectingState runs again after it.
                context.State = new StartWaitingState(
                    waitTimeSpan: waitTime);
            }
        }

        /// <summary>
        /// Gets the state as text presentation.
        /// </summary>
        public override string ToString() => $"{nameof(PreReconnectingState)}";
    }
}
