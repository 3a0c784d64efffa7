using System.Net.Sockets;
using System.Text;
using System.Net;
namespace Ixdalin.Net.Amc.Communications.NetworkConfiguration;

/// <summary>
/// Serializing and deserializing operations for <see cref="NetworkSettings"/>.
/// </summary>
internal sealed class NetworkSettingsSerializer : INetworkSettingsSerializer
{
    /// <summary>
    /// Address offset of the packet which defines <see cref="NetworkSettings.StaticAddress"/>.
    /// </summary>
    private const int _addressOffset = 0;

    /// <summary>
    /// Address length of the packet which defines <see cref="NetworkSettings.StaticAddress"/>.
    /// </summary>
    private const int _addressLength = 4;

    /// <summary>
    /// Subnet offset of the packet which defines <see cref="NetworkSettings.SubnetMask"/>.
    /// </summary>
    private const int _subnetOffset = 4;

    /// <summary>
    /// Subnet length of the packet which defines <see cref="NetworkSettings.SubnetMask"/>.
    /// </summary>
    private const int _subnetLength = 4;

    /// <summary>
    /// Gateway offset of the packet which defines <see cref="NetworkSettings.GatewayAddress"/>.
    /// </summary>
    private const int _gatewayOffset = 8;

    /// <summary>
    /// Gateway length of the packet which defines <see cref="NetworkSettings.GatewayAddress"/>.
    /// </summary>
    private const int _gatewayLength = 4;

    /// <summary>
    /// Port offset of the packet which defines <see cref="NetworkSettings.Port"/>.
    /// </summary>
    private const int _portOffset = 12;

    /// <summary>
    /// Port length of the packet which defines <see cref="NetworkSettings.Port"/>.
    /// </summary>
    private const int _portLength = 2;

    /// <summary>
    /// Flags offset of the packet which defines <see cref="NetworkSettings.UseDhcp"/>.
    /// </summary>
    private const int _flagsOffset = 14;

    /// <summary>
    /// Flags length of the packet which defines <see cref="NetworkSettings.UseDhcp"/>.
    /// </summary>
    private const int _flagsLength = 1;

    /// <summary>
    /// Reserved offset of the packet.
    /// </summary>
    private const int _reservedOffset = 15;

    /// <summary>
    /// Reserved length of the packet.
    /// </summary>
    private const int _reservedLength = 1;

    /// <summary>
    /// Name offset of the packet which defines <see cref="NetworkSettings.Hostname"/>.
    /// </summary>
    private const int _nameOffset = 16;

    /// <summary>
    /// Name length of the packet which defines <see cref="NetworkSettings.Hostname"/>.
    /// </summary>
    private const int _nameLength = 14;

    /// <summary>
    /// Total length of the packet representing <see cref="NetworkSettings"/>.
    /// </summary>
    private const int _totalLength = 30;

    /// <summary>
    /// Size of a serialized IPv4 address.
    /// </summary>
    private const int _addressSize = 4;

    /// <inheritdoc/>
    public byte[] Serialize(NetworkSettings settings)
    {
        if (settings is null)
        {
            throw new ArgumentNullException(nameof(settings));
        }

        /* Edge cases validation */
        if (settings.StaticAddress.AddressFamily != AddressFamily.InterNetwork)
        {
            throw new ArgumentException("Only IPv4 network addresses are supported.", nameof(NetworkSettings.StaticAddress));
        }

        if (settings.GatewayAddress.AddressFamily != AddressFamily.InterNetwork)
        {
            throw new ArgumentException("Only IPv4 network addresses are supported.", nameof(NetworkSettings.GatewayAddress));
        }

        if (settings.SubnetMask.AddressFamily != AddressFamily.InterNetwork)
        {
            throw new ArgumentException("Only IPv4 network addresses are supported.", nameof(NetworkSettings.SubnetMask));
        }

        if (string.IsNullOrEmpty(settings.Hostname))
        {
            throw new ArgumentNullException(nameof(NetworkSettings.Hostname), "The hostname is empty");
        }

        var hostName = Encoding.ASCII.GetBytes(settings.Hostname);
        if (hostName.Length > _nameLength)
        {
            throw new ArgumentException("The hostname is too long.", nameof(NetworkSettings.Hostname));
        }

        /*
         * New fields have to be added to reserved part of packet
         */
        /* Serializing */
        // A name of up to 14 bytes fits; a shorter name is followed by zero bytes, and a
        // 14-byte name has no terminator.
        var payload = new byte[_totalLength];
        SerializeToBuffer(payload, _addressOffset, settings.StaticAddress);
        SerializeToBuffer(payload, _subnetOffset, settings.SubnetMask);
        SerializeToBuffer(payload, _gatewayOffset, settings.GatewayAddress);
        // The port is written low byte first: 8080 (0x1F90) becomes 0x90, 0x1F.
        SerializeToBuffer(payload, _portOffset, (ushort)settings.Port);
        payload[_reservedOffset] = 0;

        /* Fill flags */
        // Cleared before the flag bits are ORed in; DHCP plus gateway gives 3.
        payload[_flagsOffset] = 0;
        if (settings.UseDhcp)
        {
            payload[_flagsOffset] |= (byte)ConfigurationFlags.UseDhcp;
        }

        if (settings.UseGateway)
        {
            payload[_flagsOffset] |= (byte)ConfigurationFlags.UseGateway;
        }

        Array.Copy(hostName, 0, payload, _nameOffset, hostName.Length);
        return payload;
    }

    /// <inheritdoc/>
    public NetworkSettings Deserialize(byte[] buffer)
    {
        if (buffer is null || buffer.Length == 0)
        {
            throw new ArgumentNullException(nameof(buffer));
        }

        DeserializeFromBuffer(buffer, _nameOffset, _nameLength, out string name);
        DeserializeFromBuffer(buffer, _portOffset, _portLength, out int port);
        DeserializeFromBuffer(buffer, _addressOffset, _addressLength, out IPAddress address);
        DeserializeFromBuffer(buffer, _gatewayOffset, _gatewayLength, out IPAddress gateway);
        DeserializeFromBuffer(buffer, _subnetOffset, _subnetLength, out IPAddress subnet);

        var useDhcp = (buffer[_flagsOffset] & (byte)ConfigurationFlags.UseDhcp) > 0;
        var useGateway = (buffer[_flagsOffset] & (byte)ConfigurationFlags.UseGateway) > 0;
        return new NetworkSettings(name.Trim('\0'), useDhcp, address, port, useGateway, gateway, subnet);
    }

    /// <summary>
    /// Flags of the configuration.
    /// </summary>
    [Flags]
    private enum ConfigurationFlags
    {
        /// <summary>
        /// Use DHCP.
        /// </summary>
        UseDhcp = 1 << 0,

        /// <summary>
        /// Use Gateway.
        /// </summary>
        UseGateway = 1 << 1
    }

    /// <summary>
    /// Deserializes a Hostname from a buffer.
    /// </summary>
    /// <param name="buffer">Buffer containing serialized value.</param>
    /// <param name="offset">Start index of serialized value in the buffer.</param>
    /// <param name="length">Length of serialized value.</param>
    /// <param name="value">Deserialized value.</param>
    private static void DeserializeFromBuffer(byte[] buffer, int offset, int length, out string value)
    {
        if (offset < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        if (offset + length > buffer.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        if (length is < 0 or > _nameOffset)
        {
            throw new ArgumentOutOfRangeException(nameof(length));
        }

        value = Encoding.ASCII.GetString(buffer, offset, length);
    }

    /// <summary>
    /// Deserializes a IP address from a buffer.
    /// </summary>
    /// <param name="buffer">Buffer containing serialized value.</param>
    /// <param name="offset">Start index of serialized value in the buffer.</param>
    /// <param name="length">Length of serialized value. Only length of 4 is supported. The length 6 is not supported.</param>
    /// <param name="address">Deserialized IP address.</param>
    private static void DeserializeFromBuffer(byte[] buffer, int offset, int length, out IPAddress address)
    {
        if (offset < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        if (offset + length > buffer.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        if (length != _addressSize)
        {
            throw new ArgumentException("Only length of 4 is supported", nameof(length));
        }

        address = new IPAddress(buffer[offset..(offset + length)]);
    }

    /// <summary>
    /// Deserializes value from a buffer.
    /// </summary>
    /// <param name="buffer">Buffer containing serialized value.</param>
    /// <param name="offset">Start index of serialized value in the buffer.</param>
    /// <param name="length">Length of serialized value.</param>
    /// <param name="value">Deserialized value.</param>
    private static void DeserializeFromBuffer(byte[] buffer, int offset, int length, out int value)
    {
        if (offset < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        if (offset + length > buffer.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        if (length != _portLength)
        {
            throw new ArgumentException("Only length of 2 is supported", nameof(length));
        }

        value = buffer[offset] + (buffer[offset + 1] << 8);
    }

    /// <summary>
    /// Serializes a <c>ushort</c> value into a buffer.
    /// </summary>
    /// <param name="buffer">Buffer to serialize into.</param>
    /// <param name="offset">Start index in the buffer where the value is written.</param>
    /// <param name="value">Value to serialize.</param>
    private static void SerializeToBuffer(byte[] buffer, int offset, ushort value)
    {
        if (offset < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        // This guard asks for room beyond the two written bytes; offset 12 passes since 16 <
        // 30.
        if (offset + 4 >= buffer.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        buffer[offset] = (byte)(value & 0x00ff);
        // Low byte at the lower offset, then the high byte.
        buffer[offset + 1] = (byte)((value & 0xff00) >> 8);
    }

    /// <summary>
    /// Serializes a <see cref="IPAddress"/> value into a buffer. Uses <see cref="IPAddress.GetAddressBytes"/> to get the IP address bytes.
    /// </summary>
    /// <param name="buffer">Buffer to serialize into.</param>
    /// <param name="offset">Start index in the buffer where the value is written.</param>
    /// <param name="value">Value to serialize.</param>
    private static void SerializeToBuffer(byte[] buffer, int offset, IPAddress value)
    {
        if (offset < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        // The check requires the offset plus four to be below the buffer length.
        if (offset + _addressSize >= buffer.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        var addressBytes = value.GetAddressBytes();
        for (var i = 0; i < _addressSize; i++)
        {
            buffer[offset + i] = addressBytes[i];
        }
    }
}
