/*
 * Replaces the access session after the device restart. The old session is disposed and a new one
 * is created for the same endpoint, then UpdatingState follows.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Net.Amc.Communications.AccessManagement;

namespace Ixdalin.Net.Amc.Communications.FirmwareManagement;

/// Reconnect to the firmware endpoint session.
internal sealed class ReconnectingState : IDownloading
{
    public async Task ExecuteAsync(FirmwareDownloadContext context, CancellationToken cancellationToken)
    {
        if (context == null) throw new ArgumentNullException(nameof(context));

        // The old session is disposed before reconnecting, so it is gone even when every attempt
        // fails.
        // The old session is disposed before reconnecting, because the device restarted and
        // that connection is not used again.
        context.AccessClientSession.Dispose();

        int retry = 0;
        while (true)
        {
            try
            {
                IClientSession<IAccessClient> accessClientSession = await context.AccessClientFactory.RecreateAsync(context.EndPoint, cancellationToken).ConfigureAwait(false);
                context.SetAccessClientSession(accessClientSession);
                context.State = new UpdatingState();
            }
            catch (TimeoutException)
            {
                // Only timeouts are retried: the first three fail silently and the fourth
                // rethrows, giving four tries in all; other exceptions propagate at once.
                if (retry++ >= 3) throw;
                continue;
            }

            // A successful reconnect breaks out here; the continue above skips this line.
            break;
        }
    }

    public override string ToString()
    {
        return nameof(ReconnectingState);
    }
}
