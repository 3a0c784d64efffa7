/*
 * The device's answer to the OS upgrade probe (the SDEB "os" telegram with the data "UPGRADE?"):
 * an SDEB "os" frame whose data is the device's serial number followed by its 8-character date
 * (yyyyMMdd); its options carry HscSessionActive while the device has an HSC session. Host and
 * device both build and read the frame here.
 */
namespace Ixdalin.Net.Amc.Communications.HostSecure;

using Ixdalin.Net.Amc.Communications.AccessManagement;

internal sealed class OsUpgradeReply
{
    public const string PacketType = "os";

    public const string RequestData = "UPGRADE?";

    private const int _dateLength = 8;

    /// <summary>
    /// Stands for the reply of a device without an HSC session.
    /// </summary>
    public static readonly OsUpgradeReply Unknown = new OsUpgradeReply(string.Empty, string.Empty);

    public OsUpgradeReply(string serialNumber, string date)
    {
        SerialNumber = serialNumber ?? throw new ArgumentNullException(nameof(serialNumber));
        Date = date ?? throw new ArgumentNullException(nameof(date));
    }

    public string SerialNumber { get; }

    public string Date { get; }

    /// <summary>
    /// The probe the host sends; a SmartSec device also answers it with "UPGRADE!".
    /// </summary>
    public static SdebPacket Request { get; } = new SdebPacket(0, 1, PacketType, RequestData, SdebPacket.PacketOptions.None);

    /// <summary>
    /// The device's reply frame.
    /// </summary>
    public SdebPacket ToPacket(bool isHscSessionActive)
    {
        var options = isHscSessionActive ? SdebPacket.PacketOptions.Default | SdebPacket.PacketOptions.HscSessionActive : SdebPacket.PacketOptions.Default;
        return new SdebPacket(0, 1, PacketType, SerialNumber + Date, options);
    }

    /// <summary>
    /// Whether a received frame is an SDEB "os" frame (and not an HSC frame).
    /// </summary>
    public static bool IsReplyFrame(byte[] frame)
    {
        return frame.Length >= 6 && frame[0] == 0x02 && frame[4] == (byte)'o' && frame[5] == (byte)'s'
               && !HostSecureHelper.SupportedKeyMarkers.Contains(frame[1]);
    }

    /// <summary>
    /// Reads the reply: without HscSessionActive, or too short to hold a date, the device has no session.
    /// </summary>
    public static (bool IsHscSessionActive, OsUpgradeReply OsUpgradeReply) FromPacket(IAccessPacket packet)
    {
        if (packet is not SdebPacket sdebPacket || !sdebPacket.Options.HasFlag(SdebPacket.PacketOptions.HscSessionActive) || sdebPacket.Data.Length < _dateLength)
        {
            return (false, Unknown);
        }

        var data = sdebPacket.Data;
        return (true, new OsUpgradeReply(data[..^_dateLength], data[^_dateLength..]));
    }
}
