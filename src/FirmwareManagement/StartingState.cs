/*
 * Tells the device that all pages are sent. It reports the Starting stage, sends an l9 request
 * carrying the page count, and moves to StartWaitingState without waiting for a reply.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Net.Amc.Communications.AccessManagement;
using Ixdalin.Net.Amc.Communications.Extensions;

namespace Ixdalin.Net.Amc.Communications.FirmwareManagement;

internal sealed class StartingState : IDownloading
{
    private const string _startRequestPacketType = "l9";

    public async Task ExecuteAsync(FirmwareDownloadContext context, CancellationToken cancellationToken)
    {
        if (context == null) throw new ArgumentNullException(nameof(context));

        context.DownloadProgress?.Report(new FirmwareDownloadProgress(FirmwareDownloadStage.Starting));

        // Page count, 0001, then the page count again; 42 pages gives "004200010042".
        string content = $"{context.NumberOfPages:d04}0001{context.NumberOfPages:d04}";
        IAccessPacket startPacket = context.AccessClientSession.Client.AccessPacketCreator.CreatePacket(_startRequestPacketType, content);
        await context.AccessClientSession.Client.SendAsync(startPacket, cancellationToken).ConfigureAwait(false);

        context.State = new StartWaitingState();
    }

    public override string ToString()
    {
        return nameof(StartingState);
    }
}
