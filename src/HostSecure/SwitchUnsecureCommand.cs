/*
 * Tells the device to end the HSC session with the given identifier and switch to unsecure mode.
 * Its buffer is the command byte, the salt and the session identifier.
 */
namespace Ixdalin.Net.Amc.Communications.HostSecure;

internal sealed class SwitchUnsecureCommand : IHostSecureCommand
{
    private readonly byte[] _sessionId;

    public SwitchUnsecureCommand(byte[] sessionId, ISaltGenerator saltGenerator, HostSecureKey hostSecureKey)
    {
        _sessionId = sessionId ?? throw new ArgumentNullException(nameof(sessionId));
        Salt = (saltGenerator ?? throw new ArgumentNullException(nameof(saltGenerator))).Generate(HostSecureHelper.SaltLength);
        HostSecureKey = hostSecureKey ?? throw new ArgumentNullException(nameof(hostSecureKey));
    }

    public byte Command => (byte)HostSecureCommandType.SWITCHUNSECURE;

    public byte[] Salt { get; }

    public HostSecureKey HostSecureKey { get; }

    public byte[] ToByteArrayBuffer()
    {
        return [Command, .. Salt, .. _sessionId];
    }
}
