/*
 * Packs a device communication key into one 18-byte buffer, with the 16 key bytes first and a
 * 2-byte version field after them.
 */
namespace Ixdalin.Net.Amc.Communications.KeyManagement;

/// <summary>
/// This class represents a device generated communication key serializer.
/// </summary>
internal sealed class DeviceCommunicationKeySerializer : IDeviceCommunicationKeySerializer
{
    private const int _dckOffset = 0;
    private const int _dckLength = 16;

    /// <summary>
    /// The version field starts right after the key, at 0 + 16 = 16.
    /// </summary>
    private const int _dckvOffset = _dckOffset + _dckLength;
    private const int _dckvLength = 2;

    /// <summary>
    /// 16 key bytes plus 2 version bytes gives 18.
    /// </summary>
    private const int _totalLength = _dckLength + _dckvLength;

    #region Methods

    /// <inheritdoc/>
    public byte[] Serialize(DeviceCommunicationKey? dck)
    {
        if (dck == null)
        {
            throw new ArgumentNullException(nameof(dck));
        }

        var version = new byte[_dckvLength];
        var buffer = new byte[_totalLength];
        // KeyBytes hands back a copy, so the key held by dck cannot be changed here.
        Array.Copy(dck.KeyBytes, 0, buffer, _dckOffset, _dckLength);
        Array.Copy(version, 0, buffer, _dckvOffset, _dckvLength);
        return buffer;
    }

    #endregion
}
