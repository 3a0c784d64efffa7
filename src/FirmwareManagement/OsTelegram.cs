/*
 * The OS telegram: an "os" request without data; the device answers "sL" from its application or
 * "sF" from its bootloader, the data starting with the 20-character raw version of the running
 * firmware.
 */
using System.Reactive.Linq;
using Ixdalin.Net.Amc.Communications.AccessManagement;
using Ixdalin.Net.Amc.Communications.Extensions;

namespace Ixdalin.Net.Amc.Communications.FirmwareManagement;

internal static class OsTelegram
{
    private const int _rawVersionLength = 20;

    /// <summary>
    /// Sends the OS telegram until the device answers and reads the version it runs.
    /// </summary>
    public static async Task<AmcFirmwareVersion> RequestFirmwareVersionAsync(this IAccessClient accessClient, CancellationToken cancellationToken)
    {
        var replies = accessClient.WhenPacketReceived.Where(p => p.Type == "sL" || p.Type == "sF");
        var reply = await accessClient.ResendUntilReplyAvailableAsync(accessClient.AccessPacketCreator.CreatePacket("os"), replies, cancellationToken).ConfigureAwait(false);
        if (reply.Data == null || reply.Data.Length < _rawVersionLength)
        {
            throw new AmcFirmwareException("The OS telegram reply holds no firmware version.");
        }

        return AmcFirmwareVersion.FromRawVersion(reply.Data.Substring(0, _rawVersionLength));
    }
}
