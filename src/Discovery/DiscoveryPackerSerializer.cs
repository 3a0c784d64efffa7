/*
 * Builds and checks the encrypted, fixed-layout discovery packets sent over UDP.
 * ValidateDiscoveryPacket decrypts an incoming buffer and accepts it only if it carries the ask
 * header, the device class name and the request marker. Serialize writes a DeviceDiscoveryPacket
 * into an 80-byte buffer at the offsets below and encrypts the whole buffer. Both methods share
 * the one Blowfish instance made in the constructor. Each field offset starts where the previous
 * field ends.
 */
using System;
using System.Text;
using Ixdalin.Net.Amc.Communications.Layers.Discovery;
using Ixdalin.Net.Amc.Communications.Legacy;

namespace Ixdalin.Net.Amc.Communications.Discovery;

internal class DiscoveryPackerSerializer : IDiscoveryPackerSerializer
{
    private const char _typeRequest = '?';
    #region Offsets
    private const string _askHeader = "@ask@";
    /// <summary>
    /// With these lengths the MAC sits at bytes 15 to 20, the static address at 23 to 26, the flags
    /// at 29 and 30, and the port at 45 and 46, and the serial starts at 63. Changing any one
    /// length moves every field after it.
    /// </summary>
    private const int _headerOffset = 0;
    private const int _headerLength = 5;
    private const int _deviceClassNameOffset = _headerOffset + _headerLength;
    private const int _deviceClassNameLength = 9;
    private const int _operationTypeOffset = _deviceClassNameOffset + _deviceClassNameLength;
    private const int _operationTypeLength = 1;
    private const int _macAddressOffset = _operationTypeOffset + _operationTypeLength;
    private const int _macAddressLength = 6;
    private const int _fillerOneOffset = _macAddressOffset + _macAddressLength;
    private const int _fillerOneLength = 2;
    private const int _staticAddressOffset = _fillerOneOffset + _fillerOneLength;
    private const int _staticAddressLength = 4;
    private const int _fillerTwoOffset = _staticAddressOffset + _staticAddressLength;
    private const int _fillerTwoLength = 2;
    private const int _flagsOffset = _fillerTwoOffset + _fillerTwoLength;
    private const int _flagsLength = 2;
    private const int _nameOffset = _flagsOffset + _flagsLength;
    private const int _nameLength = 14;
    private const int _portOffset = _nameOffset + _nameLength;
    private const int _portLength = 2;
    private const int _gatewayAddressOffset = _portOffset + _portLength;
    private const int _gatewayAddressLength = 4;
    private const int _subnetMaskOffset = _gatewayAddressOffset + _gatewayAddressLength;
    private const int _subnetMaskLength = 4;
    private const int _passwordOffset = _subnetMaskOffset + _subnetMaskLength;
    private const int _passwordLength = 8;
    /// <summary>
    /// The key kind shares its offset with the password field, so writing it fills the first
    /// password byte. The serial still starts after all eight password bytes.
    /// </summary>
    private const int _keyKindOffset = _passwordOffset;
    private const int _serialOffset = _keyKindOffset + _passwordLength;
    private const int _serialLength = 18;
    #endregion Offsets

    #region Packet sizes
    private const int _macAddressSize = 6;
    /// <summary>
    /// Only these three encrypted lengths are accepted as discovery requests, while Serialize
    /// always produces the 80-byte basic form.
    /// </summary>
    private const int _basicPacketSize = 80;
    private const int _extension1PacketSize = 96;
    private const int _extension2PacketSize = 104;
    private const int _DeviceKeyKind_Custom = 2;
    private const int _DeviceKeyKind_InitialDefault = 3;
    #endregion Packet sizes

    private readonly Blowfish _blowfishEncryptor;
    private readonly Encoding _encoding;

    public DiscoveryPackerSerializer()
    {
        // Placeholder key bytes.
        _blowfishEncryptor = new Blowfish(new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
        _encoding = Encoding.ASCII;
    }

    public bool ValidateDiscoveryPacket(byte[] buffer)
    {
        if (buffer == null)
        {
            throw new ArgumentNullException(nameof(buffer));
        }

        if (buffer.Length != _basicPacketSize && buffer.Length != _extension1PacketSize && buffer.Length != _extension2PacketSize)
        {
            return false;
        }

        // A null result from decryption counts as an invalid packet rather than an error.
        var decryptedData = _blowfishEncryptor.DecryptFinal(buffer, 0, buffer.Length);
        if (decryptedData == null)
        {
            return false;
        }

        // Validate header.
        var header = _encoding.GetString(decryptedData, _headerOffset, _headerLength);
        var classname = _encoding.GetString(decryptedData, _deviceClassNameOffset, _deviceClassNameLength);
        char type = _encoding.GetString(decryptedData, _operationTypeOffset, _operationTypeLength)[0];
        // Only the first nine characters of the default class name are compared, which matches the
        // width of the class name field. A request whose type byte is not '?' is rejected.
        if (header != _askHeader || classname != DiscoveryPacket.DefaultClassName[.._deviceClassNameLength] || type != _typeRequest)
        {
            return false;
        }

        return true;
    }

    public byte[] Serialize(DeviceDiscoveryPacket packet)
    {
        char type = _typeRequest;
        var header = _askHeader;

        byte[] packetBuffer = CreateEmptyBuffer();

        // A field shorter than its slot leaves the rest of the slot as CreateEmptyBuffer set it,
        // and a longer one is cut to the slot width.
        for (int i = 0; i < header.Length && i < _headerLength; i++)
        {
            packetBuffer[_headerOffset + i] = (byte)header[i];
        }

        for (int i = 0; i < packet.DeviceClassName.Length && i < _deviceClassNameLength; i++)
        {
            packetBuffer[_deviceClassNameOffset + i] = (byte)packet.DeviceClassName[i];
        }

        packetBuffer[_operationTypeOffset] = (byte)type;

        // Array.Copy takes exactly six bytes here, so a MAC address with fewer bytes throws
        // ArgumentException.
        Array.Copy(packet.MacAddress.GetAddressBytes(), 0, packetBuffer, _macAddressOffset, _macAddressLength);

        // Only the first four bytes of each address are copied, which is the whole of an IPv4
        // address.
        byte[] ip = packet.StaticAddress.GetAddressBytes();
        for (var index = 0; index < _staticAddressLength; index++)
        {
            packetBuffer[_staticAddressOffset + index] = ip[index];
        }

        // Flags are stored low byte first, so a value of 0x0102 puts 0x02 at byte 29 and 0x01 at
        // byte 30.
        packetBuffer[_flagsOffset] = (byte)((int)packet.Flags & 0xff);
        packetBuffer[_flagsOffset + 1] = (byte)(((int)packet.Flags & 0xff00) >> 8);

        // The DNS name is an ASCII char array.
        for (int i = 0; i < packet.Hostname.Length && i < _nameLength; i++)
        {
            // Casting each char to byte keeps only its low eight bits, so characters outside ASCII
            // do not survive the round trip.
            packetBuffer[_nameOffset + i] = (byte)packet.Hostname[i];
        }

        // Split the ushort into two bytes, low byte first.
        packetBuffer[_portOffset] = (byte)(packet.Port & 0xff);
        // For port 10001 (0x2711) this writes 0x11 at byte 45 and 0x27 at byte 46.
        packetBuffer[_portOffset + 1] = (byte)((packet.Port & 0xff00) >> 8);

        ip = packet.GatewayAddress.GetAddressBytes();
        for (var index = 0; index < _gatewayAddressLength; index++)
        {
            packetBuffer[_gatewayAddressOffset + index] = ip[index];
        }

        ip = packet.SubnetMask.GetAddressBytes();
        for (var index = 0; index < _subnetMaskLength; index++)
        {
            packetBuffer[_subnetMaskOffset + index] = ip[index];
        }

        // Every key kind other than CustomKey is written as 3.
        packetBuffer[_keyKindOffset] = packet.DeviceKeyKind == DeviceKeyKind.CustomKey ? (byte)_DeviceKeyKind_Custom : (byte)_DeviceKeyKind_InitialDefault;

        // The serial number is an ASCII char array.
        for (int i = 0; i < packet.SerialNumber.Length && i < _serialLength && i < _serialLength - 1; i++)
        {
            // At most 17 characters are copied. Because the serial starts at byte 63, the last
            // copied byte lands at index 79, the end of the 80-byte buffer, and the 18-byte field
            // never runs past it.
            packetBuffer[_serialOffset + i] = (byte)packet.SerialNumber[i];
        }

        return _blowfishEncryptor.EncryptFinal(packetBuffer, 0, packetBuffer.Length);
    }

    private static byte[] CreateEmptyBuffer()
    {
        // Every byte outside the two filler slots starts as zero, and the fillers at bytes 21 to
        // 22 and 27 to 28 are set to 0xFF before any field is written.
        byte[] packetBuffer = new byte[_basicPacketSize];
        for (int i = 0; i < packetBuffer.Length; i++)
        {
            packetBuffer[i] = 0;
        }

        for (var index = 0; index < _fillerOneLength; index++)
        {
            packetBuffer[_fillerOneOffset + index] = 0xFF;
        }

        for (var index = 0; index < _fillerTwoLength; index++)
        {
            packetBuffer[_fillerTwoOffset + index] = 0xFF;
        }

        return packetBuffer;
    }
}
