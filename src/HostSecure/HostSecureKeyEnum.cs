/*
 * The keys an HSC frame can be sealed with; the value is the frame's key marker.
 */
namespace Ixdalin.Net.Amc.Communications.HostSecure;

internal enum HostSecureKeyEnum : byte
{
    /// <summary>
    /// The device key, generated from the device's serial number and date with the master key.
    /// </summary>
    DKEY = 0x31,
}
