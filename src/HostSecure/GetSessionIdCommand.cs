/*
 * Asks the device for the identifier of its HSC session. Its buffer is the command byte and the salt.
 */
namespace Ixdalin.Net.Amc.Communications.HostSecure;

internal sealed class GetSessionIdCommand : IHostSecureCommand
{
    public GetSessionIdCommand(ISaltGenerator saltGenerator, HostSecureKey hostSecureKey)
    {
        Salt = (saltGenerator ?? throw new ArgumentNullException(nameof(saltGenerator))).Generate(HostSecureHelper.SaltLength);
        HostSecureKey = hostSecureKey ?? throw new ArgumentNullException(nameof(hostSecureKey));
    }

    public byte Command => (byte)HostSecureCommandType.GETSESSIONID;

    public byte[] Salt { get; }

    public HostSecureKey HostSecureKey { get; }

    public byte[] ToByteArrayBuffer()
    {
        return [Command, .. Salt];
    }
}
