/*
 * Shared holder for the DKey derived from the device reply and the session identifier obtained
 * later.
 */
namespace Ixdalin.Net.Amc.Communications.FirmwareManagement;

internal sealed class HostSecureContext
{
    public byte[] DKey { get; set; }

    public byte[] SessionIdentifier { get; set; }
}
