/*
 * The device carried out the command.
 */
namespace Ixdalin.Net.Amc.Communications.HostSecure;

internal sealed class OkCommandResponse : IHostSecureCommandResponse
{
    public OkCommandResponse(byte command)
    {
        Command = command;
    }

    public byte Command { get; }

    /// <summary>
    /// An OK carries no session identifier, so SessionId is an empty array rather than null.
    /// </summary>
    public byte[] SessionId => Array.Empty<byte>();
}
