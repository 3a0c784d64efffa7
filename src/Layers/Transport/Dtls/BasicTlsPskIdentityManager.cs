/*
 * Supplies the pre-shared-key hint and key lookup for a BouncyCastle PSK TLS session, taking
 * device details and keys from AmcConfiguration. GetHint announces whether the device at the
 * current endpoint uses its default key or a custom key. GetPsk returns a key chosen by the
 * identity the peer sends back.
 */
using System.Text;
using Ixdalin.Security.SmartSec.KeyHandling;
using Org.BouncyCastle.Crypto.Tls;
namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Dtls;
internal sealed class BasicTlsPskIdentityManager : TlsPskIdentityManager
{
    private readonly AmcConfiguration _configuration;
    public BasicTlsPskIdentityManager(AmcConfiguration configuration)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
    }
    public byte[] GetHint()
    {
        // Example: with DefaultKey, the hint is DCK-INIT-M followed by the MAC address, then S and
        // the serial number; CustomKey puts 0000 in place of INIT. Any other kind throws.
        string hintString = "DCK-" + (_configuration.DeviceKeyProvider.GetDeviceKeyKind(_configuration.CurrentIpEndpoint) switch
        {
            DeviceKeyKind.DefaultKey => $"INIT-M{_configuration.MacAddress}S{_configuration.SerialNumber}",
            DeviceKeyKind.CustomKey  => $"0000-M{_configuration.MacAddress}S{_configuration.SerialNumber}",
            _                        => throw new InvalidOperationException("Invalid device key kind.")
        });
        return Encoding.UTF8.GetBytes(hintString);
    }
    public byte[] GetPsk(byte[] identity)
    {
        // The identity is decoded as UTF-8 and lower-cased, so DCK-FIX and dck-fix select the same
        // case.
        switch (Encoding.UTF8.GetString(identity).ToLowerInvariant())
        {
            case "dck-fix":
                return FixedKey.DeriveKey(_configuration.MacAddress, _configuration.SerialNumber);
            // Derives from the display key for the current endpoint; a missing key or a failed
            // derivation throws instead of returning a key.
            case "dck-oob":
            {
                var ascii = _configuration.DeviceKeyProvider.GetDisplayKey(_configuration.CurrentIpEndpoint);
                if (string.IsNullOrEmpty(ascii))
                {
                    throw new InvalidOperationException("Display key is required.");
                }
                var keyDerivationResult = DisplayKey.DeriveKey(ascii);
                if (!keyDerivationResult.Result)
                {
                    throw new InvalidOperationException("Display key derivation failed.");
                }
                return keyDerivationResult.Key;
            }
            // An identity of zero length selects the device communication key from the provider;
            // if the provider returns null, the method throws.
            case "":
            {
                var key = _configuration.DeviceKeyProvider.GetDeviceCommunicationKey(_configuration.CurrentIpEndpoint);
                if (key == null)
                {
                    throw new InvalidOperationException("Device communication key derivation failed.");
                }
                return key;
            }
            default:
                throw new InvalidOperationException("Invalid identity.");
        }
    }
}
