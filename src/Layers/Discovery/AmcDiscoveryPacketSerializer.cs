using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Ixdalin.Net.Amc.Communications.Legacy;

namespace Ixdalin.Net.Amc.Communications.Layers.Discovery
{
    /// <summary>
    /// Represents a serializer for AMC discovery data.
    /// Implements the <see cref="IAmcDiscoveryPacketSerializer" />
    /// </summary>
    /// <seealso cref="IAmcDiscoveryPacketSerializer" />
    internal sealed class AmcDiscoveryPacketSerializer : IAmcDiscoveryPacketSerializer
    {
        /// <summary>
        /// For discovery requests (broadcast).
        /// </summary>
        private const char _typeRequest = '?';

        /// <summary>
        /// For NetworkConfigChange requests (unicast).
        /// </summary>
        private const char _typeChange = '>';

        /// <summary>
        /// For NewDevicePassword requests (unicast).
        /// </summary>
        private const char _typeNewPassword = '!';

        /// <summary>
        /// Header constant for discovery requests.
        /// </summary>
        private const string _askHeader = "@ask@";

        /// <summary>
        /// Header constant for config changes.
        /// </summary>
        private const string _configurationHeader = "@cfg@";

        /// <summary>
        /// Offset for the control header. Provides a value of '0'.
        /// </summary>
        private const int _headerOffset = 0x00;

        /// <summary>
        /// The size of the control header.
        /// </summary>
        private const int _headerLength = 5;

        /// <summary>
        /// The offset for field 'Device class name'.
        /// </summary>
        private const int _deviceClassNameOffset = 5;

        /// <summary>
        /// The size of field 'Device class name'.
        /// </summary>
        private const int _deviceClassNameLength = 9;

        /// <summary>
        /// The offset for field 'Operation Type'.
        /// </summary>
        private const int _operationTypeOffset = 14;

        /// <summary>
        /// The size of field 'Operation Type'.
        /// </summary>
        private const int _operationTypeLength = 1;

        /// <summary>
        /// The offset for field 'MAC Address'.
        /// </summary>
        private const int _macAddressOffset = 15;

        /// <summary>
        /// The size of field 'MAC Address'.
        /// </summary>
        private const int _macAddressLength = 6;

        /// <summary>
        /// The offset for the first buffer-filler data.
        /// </summary>
        private const int _fillerOneOffset = 21;

        /// <summary>
        /// The size of the first buffer-filler data.
        /// </summary>
        private const int _fillerOneLength = 2;

        /// <summary>
        /// The offset for field 'Static Address'.
        /// </summary>
        private const int _staticAddressOffset = 23;

        /// <summary>
        /// The size of field 'Static Address'.
        /// </summary>
        private const int _staticAddressLength = 4;

        /// <summary>
        /// The offset for the second buffer-filler data.
        /// </summary>
        private const int _fillerTwoOffset = 27;

        /// <summary>
        /// The size of the second buffer-filler data.
        /// </summary>
        private const int _fillerTwoLength = 2;

        /// <summary>
        /// The offset for field 'Flags'.
        /// </summary>
        private const int _flagsOffset = 29;

        /// <summary>
        /// The size of field 'Flags'.
        /// </summary>
        private const int _flagsLength = 2;

        /// <summary>
        /// The offset for field 'Name'.
        /// </summary>
        private const int _nameOffset = 31;

        /// <summary>
        /// The size of field 'Name'.
        /// </summary>
        private const int _nameLength = 14;

        /// <summary>
        /// The offset for field 'Port'.
        /// </summary>
        private const int _portOffset = 45;

        /// <summary>
        /// The size of field 'Port'.
        /// </summary>
        private const int _portLength = 2;

        /// <summary>
        /// The offset for field 'Gateway Address'.
        /// </summary>
        private const int _gatewayAddressOffset = 47;

        /// <summary>
        /// The size of field 'Gateway Address'.
        /// </summary>
        private const int _gatewayAddressLength = 4;

        /// <summary>
        /// The offset for field 'Subnet Mask'.
        /// </summary>
        private const int _subnetMaskOffset = 51;

        /// <summary>
        /// The size of field 'Subnet Mask'.
        /// </summary>
        private const int _subnetMaskLength = 4;

        /// <summary>
        /// The offset for field 'Password'.
        /// </summary>
        private const int _passwordOffset = 55;

        /// <summary>
        /// The size of field 'Password'.
        /// </summary>
        private const int _passwordLength = 8;

        /// <summary>
        /// The offset for field 'Key kind'.
        /// </summary>
        private const int _keyKindOffset = _passwordOffset;

        /// <summary>
        /// The offset for field 'Serial Number'.
        /// </summary>
        private const int _serialOffset = 63;

        /// <summary>
        /// The size of field 'Serial-Number'.
        /// </summary>
        private const int _serialLength = 18;

        /// <summary>
        /// Data packet size for BASIC mode.
        /// </summary>
        private const int _validPacketSize1 = 80;

        /// <summary>
        /// Extended packet size with extra fields for serial number and key kind.
        /// </summary>
        private const int _validPacketSize2 = 96;

        /// <summary>
        /// The mac address packet size.
        /// </summary>
        private const int _macAddressSize = 6;

        /// <summary>
        /// The Blowfish encryptor.
        /// </summary>
        private readonly Blowfish _blowfishEncryptor = new Blowfish(new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });

        /// <summary>
        /// Serializes a created discovery data object to a byte stream.
        /// The data object is encrypted.
        /// </summary>
        /// <param name="packet">The packet object to serialize.</param>
        /// <returns>Serialized binary data as a byte array.</returns>
        /// <exception cref="ArgumentNullException">packet</exception>
        public byte[] Serialize(DiscoveryPacket packet)
        {
            ValidateDiscoveryPacket(packet);

            var (operationByte, header) = GetDiscoveryPacketMetadata(packet);
            // Fill buffer with 0. Because of a misconstructed "algorithm" `Blowfish` 0 are used as padding
            var buffer = CreateEmptyBuffer();

            var i = 0;
            for (; i < header.Length && i < _headerLength; i++)
            {
                buffer[_headerOffset + i] = (byte)header[i];
            }

            i = 0;
            for (; i < packet.DeviceClassName.Length && i < _deviceClassNameLength; i++)
            {
                // Device class name
                buffer[_deviceClassNameOffset + i] = (byte)packet.DeviceClassName[i];
            }

            buffer[_operationTypeOffset] = (byte)operationByte;
            Array.Copy(packet.MacAddress.GetAddressBytes(), 0, buffer, _macAddressOffset, _macAddressLength);

            var ipBytes = packet.StaticAddress.GetAddressBytes();
            i = 0;
            for (; i < _staticAddressLength; i++)
            {
                buffer[_staticAddressOffset + i] = ipBytes[i];
            }

            buffer[_flagsOffset + 0] = (byte)(((ushort)packet.Flags & 0xFF));
            buffer[_flagsOffset + 1] = (byte)(((ushort)packet.Flags & 0xFF00) >> 8);
            i = 0;
            for (; i < packet.Hostname.Length && i < _nameLength; i++)
            {
                // device name
                // Flags
                buffer[_nameOffset + i] = (byte)packet.Hostname[i];
            }

            buffer[_portOffset + 0] = (byte)((packet.Port & 0x00FF));
            // Port
            buffer[_portOffset + 1] = (byte)((packet.Port & 0xFF00) >> 8);

            ipBytes = packet.GatewayAddress.GetAddressBytes();
            i = 0;
            for (; i < _gatewayAddressLength; i++)
            {
                buffer[_gatewayAddressOffset + i] = ipBytes[i];
            }

            ipBytes = packet.SubnetMask.GetAddressBytes();
            i = 0;
            for (; i < _subnetMaskLength; i++)
            {
                buffer[_subnetMaskOffset + i] = ipBytes[i];
            }

            i = 0;
            for (; i < packet.Password.Length && i < _passwordLength; i++)
            {
                // password
                buffer[_passwordOffset + i] = (byte)packet.Password[i];
            }

            i = 0;
            for (; i < packet.SerialNumber.Length && i < _serialLength && i < _serialLength - 1; i++)
            {
                // serial
                buffer[_serialOffset + i] = (byte)packet.SerialNumber[i];
            }

            return _blowfishEncryptor.EncryptFinal(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Deserializes a received amount of data into the discovery packet object.
        /// </summary>
        /// <param name="data">The received data bytes.</param>
        /// <param name="offset">The offset into the data bytes.</param>
        /// <param name="length">The length of data to decrypt.</param>
        /// <returns>The discovery data object using the packet data.</returns>
        public DiscoveryPacket Deserialize(byte[] data, int offset, int length)
        {
            ValidateParams(data, offset, length);
            data = _blowfishEncryptor.DecryptFinal(data, offset, length);

            var operationValue = data[_operationTypeOffset];
            if (operationValue != _typeRequest && operationValue != _typeChange)
            {
                throw new InvalidDataException("The operation type provided in the device reply is not supported.");
            }

            var deviceClassName = GetZeroTerminatedString(data, _deviceClassNameOffset, _deviceClassNameLength);
            var physicalAddress = GetPhysicalAddress(data, _macAddressOffset);
            var staticAddress = GetIpAddress(data, _staticAddressOffset);
            var flags = (DiscoveryPacketFlags)(data[_flagsOffset + 0] | (ushort)(data[_flagsOffset + 1] << 8));
            flags &= DiscoveryPacketFlags.KnownFlags;
            var hostname = GetZeroTerminatedString(data, _nameOffset, _nameLength);
            var port = data[_portOffset + 0] | (ushort)(data[_portOffset + 1] << 8);
            var gatewayAddress = GetIpAddress(data, _gatewayAddressOffset);
            var subnetMask = GetIpAddress(data, _subnetMaskOffset);

            var serialNumberMaximumLength = flags.HasFlag(DiscoveryPacketFlags.HasExtendedData)
                ? _serialLength
                : _nameLength;
            var serialNumber = GetTerminatedString(data, _serialOffset, serialNumberMaximumLength);

            if (flags.HasFlag(DiscoveryPacketFlags.SupportsKeyBasedSecurity))
            {
                var deviceKeyKind = (DeviceKeyKind)data[_keyKindOffset];
                var useCustomKey = UseCustomKey(deviceKeyKind);
                return new DiscoveryPacket(
                    DiscoveryOperation.DiscoveryResponse,
                    deviceClassName,
                    flags,
                    physicalAddress,
                    serialNumber,
                    hostname,
                    staticAddress,
                    gatewayAddress,
                    subnetMask,
                    port,
                    useCustomKey);
            }
            else
            {
                var devicePassword = GetTerminatedString(data, _passwordOffset, _passwordLength);
                return new DiscoveryPacket(
                    DiscoveryOperation.DiscoveryResponse,
                    deviceClassName,
                    flags,
                    physicalAddress,
                    serialNumber,
                    hostname,
                    staticAddress,
                    gatewayAddress,
                    subnetMask,
                    port,
                    devicePassword);
            }
        }

        /// <summary>
        /// Validates the parameters used in the Deserialize method.
        /// </summary>
        /// <param name="data">The data array.</param>
        /// <param name="offset">The data array offset.</param>
        /// <param name="length">The length.</param>
        /// <exception cref="ArgumentNullException">data</exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// offset
        /// or
        /// length
        /// </exception>
        private static void ValidateParams(byte[] data, int offset, int length)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            if (offset < 0 || offset >= data.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(offset));
            }

            if (length < 0 || offset + length > data.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }

            var isValidPacketSize = length == _validPacketSize1 || length == _validPacketSize2;
            if (!isValidPacketSize)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }
        }

        /// <summary>
        /// Validates the discovery packet.
        /// </summary>
        /// <param name="packet">The discovery packet.</param>
        /// <exception cref="ArgumentNullException">packet</exception>
        /// <exception cref="ArgumentException">Only IPv4 network addresses are supported. - StaticAddress
        /// or
        /// Only IPv4 network addresses are supported. - GatewayAddress
        /// or
        /// Only IPv4 network addresses are supported. - SubnetMask</exception>
        private static void ValidateDiscoveryPacket(DiscoveryPacket packet)
        {
            if (packet == null)
            {
                throw new ArgumentNullException(nameof(packet));
            }

            if (packet.StaticAddress.AddressFamily != AddressFamily.InterNetwork)
            {
                throw new ArgumentException("Only IPv4 network addresses are supported.", nameof(packet.StaticAddress));
            }

            if (packet.GatewayAddress.AddressFamily != AddressFamily.InterNetwork)
            {
                throw new ArgumentException("Only IPv4 network addresses are supported.", nameof(packet.GatewayAddress));
            }

            if (packet.SubnetMask.AddressFamily != AddressFamily.InterNetwork)
            {
                throw new ArgumentException("Only IPv4 network addresses are supported.", nameof(packet.SubnetMask));
            }
        }

        /// <summary>
        /// Gets the operation byte and header for the packet based on the specified packet's operation.
        /// </summary>
        /// <param name="packet">The packet.</param>
        /// <returns>A tuple containing the operation byte and header.</returns>
        /// <exception cref="ArgumentException">The operation of the given discovery packet is not supported. - Operation</exception>
        private static (char operationByte, string header) GetDiscoveryPacketMetadata(DiscoveryPacket packet)
        {
            char operationByte;
            string header;
            switch (packet.Operation)
            {
                case DiscoveryOperation.DiscoveryRequest:
                    header = _askHeader;
                    operationByte = _typeRequest;
                    break;
                case DiscoveryOperation.NetworkConfigChange:
                    header = _configurationHeader;
                    operationByte = _typeChange;
                    break;
                case DiscoveryOperation.PasswordChange:
                    header = _configurationHeader;
                    operationByte = _typeNewPassword;
                    break;
                default:
                    throw new ArgumentException("The operation of the given discovery packet is not supported.", nameof(packet.Operation));
            }

            return (operationByte, header);
        }

        /// <summary>
        /// Creates an empty buffer.
        /// </summary>
        /// <returns>The byte[] buffer.</returns>
        private static byte[] CreateEmptyBuffer()
        {
            var buffer = new byte[_validPacketSize1];

            // Clear any old data
            for (var i = 0; i < buffer.Length; i++)
            {
                // Fill buffer with 0. Because of a misconstructed "algorithm" `Blowfish` 0 are used as padding
                buffer[i] = 0;
            }

            // Set some buffer fillers
            for (var i = 0; i < _fillerOneLength; i++)
            {
                // filler bytes
                buffer[_fillerOneOffset + i] = 0xFF;
            }

            for (var i = 0; i < _fillerTwoLength; i++)
            {
                buffer[_fillerTwoOffset + i] = 0xFF;
            }

            return buffer;
        }

        /// <summary>
        /// Gets a string value in the given length from the buffer - if a zero byte is found, the string will be truncated.
        /// </summary>
        /// <param name="buffer">The byte buffer.</param>
        /// <param name="offset">The offset into the buffer to copy from.</param>
        /// <param name="maxLen">The maximum length of the string.</param>
        /// <returns>String value.</returns>
        private static string GetZeroTerminatedString(byte[] buffer, int offset, int maxLen)
        {
            var i = 0;
            for (; i < maxLen && offset + i < buffer.Length; i++)
            {
                if (buffer[offset + i] == 0)
                {
                    break;
                }
            }

            return Encoding.ASCII.GetString(buffer, offset, i);
        }

        /// <summary>
        /// Gets the terminated string.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="maxLen">Length of the maximum.</param>
        /// <returns>String with ended character.</returns>
        private static string GetTerminatedString(byte[] buffer, int offset, int maxLen)
        {
            var i = 0;
            for (; i < maxLen && offset + i < buffer.Length; i++)
            {
                if (buffer[offset + i] == '\0' || buffer[offset + i] == 0x7F || buffer[offset + i] == 0xFF)
                {
                    break;
                }
            }

            return Encoding.ASCII.GetString(buffer, offset, i);
        }

        /// <summary>
        /// Gets an IP (v4) address using the given buffer data.
        /// </summary>
        /// <param name="buffer">The byte buffer.</param>
        /// <param name="offset">The offset into the buffer to copy from.</param>
        /// <returns>IP (v4) address.</returns>
        private static IPAddress GetIpAddress(System.Collections.Generic.IReadOnlyList<byte> buffer, int offset)
        {
            long ipValue = buffer[offset] |
                          ((uint)buffer[offset + 1] << 8) |
                          ((uint)buffer[offset + 2] << 16) |
                          ((uint)buffer[offset + 3] << 24);
            return new IPAddress(ipValue);
        }

        /// <summary>
        /// Gets the physical address.
        /// </summary>
        /// <param name="address">The ip address bytes.</param>
        /// <param name="offset">The offset.</param>
        /// <returns>Gets the byte array of physical address with given bytes and offset.</returns>
        private static PhysicalAddress GetPhysicalAddress(byte[] address, int offset)
        {
            var buffer = new byte[_macAddressSize];
            Array.Copy(address, offset, buffer, 0, _macAddressSize);

            return new PhysicalAddress(buffer);
        }

        private enum DeviceKeyKind
        {
            Custom = 2,
            InitialDefault = 3,
        }

        private static bool UseCustomKey(DeviceKeyKind keyKind) => keyKind switch
        {
            DeviceKeyKind.Custom => true,
            DeviceKeyKind.InitialDefault => false,
            _ => throw new InvalidDataException("The given device key kind is not supported."),
        };
    }
}
