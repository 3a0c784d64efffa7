/*
 * The HSC frames, for the host and for the device.
 * Command: 0x02, key marker, command byte, salt (16 bytes), then the command's buffer (command
 * byte, salt, data) sealed with AES-CBC under the key, the salt being the initialization vector.
 * Response: 0x02, key marker, command byte, result (0x00 OK, 0x01 reject); an OK to GetSessionId
 * goes on with a salt and the session identifier sealed the same way under the DKey.
 */
namespace Ixdalin.Net.Amc.Communications.HostSecure;

internal sealed class HostSecureCommandSerializer : IHostSecureCommandSerializer
{
    private const byte _stx = 0x02;
    private const byte _resultOk = 0x00;
    private const byte _resultReject = 0x01;
    private const int _headerLength = 3;

    private readonly IHostSecureCryptography _cryptography;

    public HostSecureCommandSerializer(IHostSecureCryptography cryptography)
    {
        _cryptography = cryptography ?? throw new ArgumentNullException(nameof(cryptography));
    }

    /// <summary>
    /// Whether a datagram is an HSC frame: 0x02 and a supported key marker.
    /// </summary>
    public static bool IsHostSecureFrame(byte[] frame)
    {
        return frame.Length > _headerLength && frame[0] == _stx && HostSecureHelper.SupportedKeyMarkers.Contains(frame[1]);
    }

    public byte[] Serialize(IHostSecureCommand command)
    {
        if (command == null)
        {
            throw new ArgumentNullException(nameof(command));
        }

        var sealedBuffer = _cryptography.EncryptBytes(command.ToByteArrayBuffer(), command.HostSecureKey.Key, command.Salt);
        return [_stx, (byte)command.HostSecureKey.KeyType, command.Command, .. command.Salt, .. sealedBuffer];
    }

    public IHostSecureCommandResponse Deserialize(byte[] buffer, byte[] dKey)
    {
        if (buffer == null)
        {
            throw new ArgumentNullException(nameof(buffer));
        }

        var command = buffer[2];
        if (buffer[3] == _resultReject)
        {
            return new RejectCommandResponse(command);
        }

        if (command != (byte)HostSecureCommandType.GETSESSIONID)
        {
            return new OkCommandResponse(command);
        }

        var salt = buffer[(_headerLength + 1)..(_headerLength + 1 + HostSecureHelper.SaltLength)];
        return new SessionIdentifierCommandResponse(_cryptography.DecryptBytes(buffer[(_headerLength + 1 + HostSecureHelper.SaltLength)..], dKey, salt));
    }

    /// <summary>
    /// The device's reading of a command frame: its command byte, and the data after command byte
    /// and salt, or null when the sealed part does not open under <paramref name="key"/> to the
    /// frame's own command byte and salt.
    /// </summary>
    public (byte Command, byte[] Data) DeserializeCommand(byte[] frame, byte[] key)
    {
        var command = frame[2];
        var salt = frame[_headerLength..(_headerLength + HostSecureHelper.SaltLength)];
        byte[] buffer;
        try
        {
            buffer = _cryptography.DecryptBytes(frame[(_headerLength + HostSecureHelper.SaltLength)..], key, salt);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return (command, null);
        }

        var opened = buffer.Length > HostSecureHelper.SaltLength && buffer[0] == command && buffer.AsSpan(1, HostSecureHelper.SaltLength).SequenceEqual(salt);
        return (command, opened ? buffer[(1 + HostSecureHelper.SaltLength)..] : null);
    }

    /// <summary>
    /// The device's response frame; a session identifier is sealed under <paramref name="key"/>.
    /// </summary>
    public byte[] Serialize(IHostSecureCommandResponse response, HostSecureKey key, ISaltGenerator saltGenerator)
    {
        if (response is RejectCommandResponse)
        {
            return [_stx, (byte)key.KeyType, response.Command, _resultReject];
        }

        if (response is not SessionIdentifierCommandResponse)
        {
            return [_stx, (byte)key.KeyType, response.Command, _resultOk];
        }

        var salt = saltGenerator.Generate(HostSecureHelper.SaltLength);
        return [_stx, (byte)key.KeyType, response.Command, _resultOk, .. salt, .. _cryptography.EncryptBytes(response.SessionId, key.Key, salt)];
    }
}
