/*
 * The device refused the command, e.g. because it was not sealed with the device's key.
 */
namespace Ixdalin.Net.Amc.Communications.HostSecure;

internal sealed class RejectCommandResponse : IHostSecureCommandResponse
{
    public RejectCommandResponse(byte command)
    {
        Command = command;
    }

    public byte Command { get; }

    public byte[] SessionId => Array.Empty<byte>();
}
