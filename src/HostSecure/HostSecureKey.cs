/*
 * The key an HSC command is sealed with: its kind (the frame's key marker) and the key bytes.
 */
namespace Ixdalin.Net.Amc.Communications.HostSecure;

internal sealed class HostSecureKey
{
    public HostSecureKey(HostSecureKeyEnum keyType, byte[] key)
    {
        KeyType = keyType;
        Key = key ?? throw new ArgumentNullException(nameof(key));
    }

    public HostSecureKeyEnum KeyType { get; }

    public byte[] Key { get; }
}
