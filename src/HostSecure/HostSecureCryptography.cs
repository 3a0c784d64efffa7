/*
 * AES-CBC with PKCS7 padding over .NET's own Aes.
 */
using System.Security.Cryptography;

namespace Ixdalin.Net.Amc.Communications.HostSecure;

internal sealed class HostSecureCryptography : IHostSecureCryptography
{
    /// <summary>
    /// All calls share one Aes instance, and the key is set again on every call.
    /// </summary>
    private readonly Aes _aes = Aes.Create();

    public byte[] EncryptBytes(byte[] inputBuffer, byte[] key, byte[] initializationVector)
    {
        // Setting Key and then encrypting must happen as one step. Without the lock, a concurrent
        // call could swap the key in between.
        lock (_aes)
        {
            _aes.Key = key;
            return _aes.EncryptCbc(inputBuffer, initializationVector);
        }
    }

    public byte[] DecryptBytes(byte[] encryptedBuffer, byte[] key, byte[] initializationVector)
    {
        lock (_aes)
        {
            _aes.Key = key;
            return _aes.DecryptCbc(encryptedBuffer, initializationVector);
        }
    }

    public void Dispose()
    {
        _aes.Dispose();
    }
}
