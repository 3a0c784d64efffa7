/*
 * The HSC commands; the value is the command byte of a frame and of its response.
 */
namespace Ixdalin.Net.Amc.Communications.HostSecure;

internal enum HostSecureCommandType : byte
{
    /// <summary>
    /// Asks the device for the identifier of its HSC session.
    /// </summary>
    GETSESSIONID = 0x01,

    /// <summary>
    /// Tells the device to end its HSC session and switch to unsecure mode.
    /// </summary>
    SWITCHUNSECURE = 0x02,
}
