/*
 * Constants of the host secure communication (HSC) frames: 0x02, a key marker, then the payload.
 * The key markers are below 0x40, where an SDEB frame's group byte never lies.
 */
namespace Ixdalin.Net.Amc.Communications.HostSecure;

internal static class HostSecureHelper
{
    /// <summary>
    /// The key markers of the HSC frames the host understands.
    /// </summary>
    public static readonly byte[] SupportedKeyMarkers = { (byte)HostSecureKeyEnum.DKEY };

    /// <summary>
    /// The length of a command's salt, which is also the AES initialization vector of its sealed part.
    /// </summary>
    public const int SaltLength = 16;

    /// <summary>
    /// The session identifier a device accepts when the host could not get the real one.
    /// </summary>
    public static readonly byte[] EmergencySid = Enumerable.Repeat((byte)0xFF, 16).ToArray();
}
