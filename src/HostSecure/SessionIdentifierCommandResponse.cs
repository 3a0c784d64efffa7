/*
 * The device's answer to GetSessionId: the identifier of its HSC session.
 */
namespace Ixdalin.Net.Amc.Communications.HostSecure;

internal sealed class SessionIdentifierCommandResponse : IHostSecureCommandResponse
{
    public SessionIdentifierCommandResponse(byte[] sessionId)
    {
        SessionId = sessionId ?? throw new ArgumentNullException(nameof(sessionId));
    }

    public byte Command => (byte)HostSecureCommandType.GETSESSIONID;

    public byte[] SessionId { get; }
}
