/*
 * The DKey of a device: HMAC-SHA256 of its serial number and date (ASCII) under the HSC master key,
 * cut to 16 bytes (an AES-128 key). The master key is fetched from IHostSecureMasterKeyProvider
 * before, since generating is synchronous.
 */
using System.Security.Cryptography;
using System.Text;

namespace Ixdalin.Net.Amc.Communications.HostSecure;

internal sealed class HostSecureDKeyGenerator : IHostSecureDKeyGenerator
{
    private const int _dKeyLength = 16;

    private readonly byte[] _masterKey;

    /// <param name="masterKey">The HSC master key, or null when the provider has none.</param>
    public HostSecureDKeyGenerator(byte[] masterKey)
    {
        _masterKey = masterKey;
    }

    public byte[] Generate(string serialNumber, string date)
    {
        if (_masterKey == null)
        {
            throw new InvalidOperationException("No HSC master key is available for the device.");
        }

        var hash = HMACSHA256.HashData(_masterKey, Encoding.ASCII.GetBytes(serialNumber + date));
        return hash[.._dKeyLength];
    }
}
