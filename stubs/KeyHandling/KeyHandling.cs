/*
 * STAND-IN for Ixdalin.Security.SmartSec.KeyHandling, a separate library of the same maker that
 * can't be had here. It holds only the members this library calls, and derives real keys with
 * .NET's own HMAC-SHA256, the same on the host and on the device. Its keys are not those of the
 * real library, so it only pairs with itself.
 */
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace Ixdalin.Security.SmartSec.KeyHandling;

/// <summary>
/// The fixed key: derived from the device's MAC address and serial number alone.
/// </summary>
public static class FixedKey
{
    public static byte[] DeriveKey(PhysicalAddress macAddress, string serialNumber)
    {
        return KeyDerivation.Derive(Encoding.ASCII.GetBytes("FixedKey"), macAddress, serialNumber, 32);
    }
}

/// <summary>
/// The device communication key: derived from a master key, the device's MAC address and serial number.
/// </summary>
public static class DeviceCommunicationKey
{
    public static byte[] Derive(byte[] masterKey, PhysicalAddress macAddress, string serialNumber)
    {
        return KeyDerivation.Derive(masterKey ?? throw new ArgumentNullException(nameof(masterKey)), macAddress, serialNumber, 16);
    }
}

/// <summary>
/// The display key: the printable text shown on the device, turned into a key.
/// </summary>
public static class DisplayKey
{
    public static DisplayKeyDerivationResult DeriveKey(string displayKey)
    {
        if (string.IsNullOrEmpty(displayKey) || displayKey.Any(c => c < 0x20 || c > 0x7e))
        {
            return new DisplayKeyDerivationResult(false, null);
        }

        return new DisplayKeyDerivationResult(true, HMACSHA256.HashData(Encoding.ASCII.GetBytes("DisplayKey"), Encoding.ASCII.GetBytes(displayKey)));
    }
}

public sealed class DisplayKeyDerivationResult
{
    public DisplayKeyDerivationResult(bool result, byte[] key)
    {
        Result = result;
        Key = key;
    }

    public bool Result { get; }

    public byte[] Key { get; }
}

internal static class KeyDerivation
{
    public static byte[] Derive(byte[] key, PhysicalAddress macAddress, string serialNumber, int length)
    {
        ArgumentNullException.ThrowIfNull(macAddress);
        ArgumentNullException.ThrowIfNull(serialNumber);
        var input = macAddress.GetAddressBytes().Concat(Encoding.ASCII.GetBytes(serialNumber)).ToArray();
        return HMACSHA256.HashData(key, input).Take(length).ToArray();
    }
}
