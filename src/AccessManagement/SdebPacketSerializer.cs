/*
 * The SDEB frame: STX (0x02), Gid | 0x40, Did | 0x40, Options | 0x20, the 2-character type, the
 * data as ASCII, and, when the options have HasCrc, a CRC-16 (CCITT, big-endian) over everything
 * after STX. Used by the classic access client on the host and on the device.
 */
using System.Text;

namespace Ixdalin.Net.Amc.Communications.AccessManagement;

internal sealed class SdebPacketSerializer : IAccessPacketSerializer
{
    private const byte _stx = 0x02;
    private const int _headerLength = 6;
    private const int _crcLength = 2;

    public byte[] Serialize(IAccessPacket accessPacket)
    {
        if (accessPacket == null)
        {
            throw new ArgumentNullException(nameof(accessPacket));
        }

        if (accessPacket is not SdebPacket sdebPacket)
        {
            throw new InvalidCastException("Invalid packet type.");
        }

        var text = Encoding.ASCII.GetBytes(sdebPacket.ToString());
        var hasCrc = sdebPacket.Options.HasFlag(SdebPacket.PacketOptions.HasCrc);
        var buffer = new byte[1 + text.Length + (hasCrc ? _crcLength : 0)];
        buffer[0] = _stx;
        text.CopyTo(buffer, 1);
        if (hasCrc)
        {
            var crc = Crc16(buffer, 1, text.Length);
            buffer[^2] = (byte)(crc >> 8);
            buffer[^1] = (byte)crc;
        }

        return buffer;
    }

    public IAccessPacket Deserialize(byte[] buffer, int offset, int size)
    {
        if (buffer == null)
        {
            throw new ArgumentNullException(nameof(buffer));
        }

        if (offset < 0 || offset > buffer.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        if (size < _headerLength || size + offset > buffer.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(size));
        }

        if (buffer[offset] != _stx)
        {
            throw new InvalidDataException("An SDEB packet starts with STX.");
        }

        var gid = (byte)(buffer[offset + 1] & ~0x40);
        var did = (byte)(buffer[offset + 2] & ~0x40);
        var options = (SdebPacket.PacketOptions)(buffer[offset + 3] & ~0x20);
        var type = Encoding.ASCII.GetString(buffer, offset + 4, 2);
        var dataLength = size - _headerLength - (options.HasFlag(SdebPacket.PacketOptions.HasCrc) ? _crcLength : 0);
        var data = dataLength > 0 ? Encoding.ASCII.GetString(buffer, offset + _headerLength, dataLength) : string.Empty;
        return new SdebPacket(gid, did, type, data, options);
    }

    private static ushort Crc16(byte[] buffer, int offset, int count)
    {
        ushort crc = 0;
        for (var i = offset; i < offset + count; i++)
        {
            crc ^= (ushort)(buffer[i] << 8);
            for (var bit = 0; bit < 8; bit++)
            {
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
        }

        return crc;
    }
}
