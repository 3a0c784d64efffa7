using System;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.Net.Amc.Communications.FirmwareManagement
{
    /// <summary>
    /// Reconnect to the firmware endpoint session.
    /// </summary>
    internal sealed class ReconnectingState : IDownloading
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

            // The old session is disposed before reconnecting, because the device restarted and
            // that connection is not used again.
            context.AccessClientSession.Dispose();

            var retry = 0;
            while (true)
            {
                try
                {
                    var openedAccessClientSession = await context.AccessClientFactory.RecreateAsync(
                                                                     context.EndPoint,
                                                                     cancellationToken)
                                                                 .ConfigureAwait(false);

                    context.SetAccessClientSession(openedAccessClientSession);

                    context.State = new VerifyingState();
                }
                catch (Exception ex) when (ex is TimeoutException)
                {
                    // Only timeouts are retried: the first try plus three retries, four attempts
                    // in all, before the TimeoutException is rethrown.
                    if (retry++ >= 3)
                    {
                        throw;
                    }

                    continue;
                }

                // A successful reconnect breaks out here; the continue above skips this line.
                break;
            }
        }

        /// <summary>
        /// Gets the state as text presentation.
        /// </summary>
        public override string ToString() => $"{nameof(ReconnectingState)}";
    }
}
