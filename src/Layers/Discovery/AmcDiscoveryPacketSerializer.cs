using Ixdalin.Net.Amc.Communications.Legacy;
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace Ixdalin.Net.Amc.Communications.Layers.Discovery
{
    internal sealed class AmcDiscoveryPacketSerializer : IAmcDiscoveryPacketSerializer
    {
        private const char _typeRequest = '?';
        private const char _typeChange = '>';
        private const char _typeNewPassword = '!';

        private const string _askHeader = "@ask@";
        private const string _configurationHeader = "@cfg@";

        private const int _headerOffset = 0;
        private const int _headerLength = 5;
        private const int _deviceClassNameOffset = 5;
        private const int _deviceClassNameLength = 9;
        private const int _operationTypeOffset = 14;
        private const int _operationTypeLength = 1;
        private const int _macAddressOffset = 15;
        private const int _macAddressLength = 6;
        private const int _fillerOneOffset = 21;
        private const int _fillerOneLength = 2;
        private const int _staticAddressOffset = 23;
        private const int _staticAddressLength = 4;
        private const int _fillerTwoOffset = 27;
        private const int _fillerTwoLength = 2;
        private const int _flagsOffset = 29;
        private const int _flagsLength = 2;
        private const int _nameOffset = 31;
        private const int _nameLength = 14;
        private const int _portOffset = 45;
        private const int _portLength = 2;
        private const int _gatewayAddressOffset = 47;
        private const int _gatewayAddressLength = 4;
        private const int _subnetMaskOffset = 51;
        private const int _subnetMaskLength = 4;
        private const int _passwordOffset = 55;
        private const int _passwordLength = 8;
        private const int _keyKindOffset = _passwordOffset;
        private const int _serialOffset = 63;
        private const int _serialLength = 18;

        /// <summary>
        /// Valid DiscoveryPacketSize that should be received from the AMC2 controller.
        /// </summary>
        private const int _validPacketSize1 = 80;
        /// <summary>
        /// Valid DiscoveryPacketSize that should be received from the AMC2 controller.
        /// </summary>
        private const int _validPacketSize2 = 96;

        private const int _macAddressSize = 6;

        private enum DeviceKeyKind
        {
            Custom = 2,
            InitialDefault = 3,
        }

        private readonly Blowfish _blowfishEncryptor =
            new Blowfish(new byte[] { ((byte)'P'), ((byte)'L'), ((byte)'A'), ((byte)'C'), ((byte)'E'), ((byte)'H'), ((byte)'O'), ((byte)'L'), ((byte)'D'), ((byte)'E'), ((byte)'R') });

        public byte[] Serialize(DiscoveryPacket packet)
        {
            ValidateDiscoveryPacket(packet);

            char byteType;
            string header;

            (byteType, header) = GetDiscoveryPacketMetadata(packet);

            // Fill buffer with 0. Because of a misconstructed "algorithm" `Blowfish` 0 are used as padding
            var buffer = CreateEmptyBuffer();

            // header
            for (int i = 0; i < header.Length && i < _headerLength; i++)
            {
                buffer[_headerOffset + i] = (byte)header[i];
            }

            // Device class name
            for (int i = 0; i < packet.DeviceClassName.Length && i < _deviceClassNameLength; i++)
            {
                buffer[_deviceClassNameOffset + i] = (byte)packet.DeviceClassName[i];
            }

            // operation type
            buffer[_operationTypeOffset] = (byte)byteType;

            // MAC address
            byte[] arrAddressBytes = packet.MacAddress.GetAddressBytes();
            Array.Copy(arrAddressBytes, 0, buffer, _macAddressOffset, _macAddressSize);

            // Static address
            var staticAddressBytes = packet.StaticAddress.GetAddressBytes();
            for (int i = 0; i < 4; i++)
            {
                buffer[_staticAddressOffset + i] = staticAddressBytes[i];
            }

            // Flags
            buffer[_flagsOffset] = (byte)((uint)packet.Flags & 0xFFU);
            buffer[_flagsOffset + 1] = (byte)(((uint)packet.Flags & 0xFF00U) >> 8);

            // device name
            for (int i = 0; i < packet.Hostname.Length && i < _nameLength; i++)
            {
                buffer[_nameOffset + i] = (byte)packet.Hostname[i];
            }

            // Port
            buffer[_portOffset] = (byte)(packet.Port & 0xFF);
            buffer[_portOffset + 1] = (byte)((packet.Port & 0xFF00) >> 8);

            // gateway address
            var gatewayAddressBytes = packet.GatewayAddress.GetAddressBytes();
            for (int i = 0; i < 4; i++)
            {
                buffer[_gatewayAddressOffset + i] = gatewayAddressBytes[i];
            }

            // subnet mask
            var subnetMaskBytes = packet.SubnetMask.GetAddressBytes();
            for (int i = 0; i < 4; i++)
            {
                buffer[_subnetMaskOffset + i] = subnetMaskBytes[i];
            }

            // password
            for (int i = 0; i < packet.Password.Length && i < _passwordLength; i++)
            {
                buffer[_passwordOffset + i] = (byte)packet.Password[i];
            }
            // serial
            for (int i = 0; i < packet.SerialNumber.Length && i < _serialLength - 1; i++)
            {
                buffer[_serialOffset + i] = (byte)packet.SerialNumber[i];
            }

            return _blowfishEncryptor.EncryptFinal(buffer, 0, buffer.Length);
        }

        public DiscoveryPacket Deserialize(byte[] data, int offset, int length)
        {
            ValidateParams(data, offset, length);

            data = _blowfishEncryptor.DecryptFinal(data, offset, length);

            var operationByte = data[_operationTypeOffset];
            if (operationByte != _typeChange && operationByte != _typeRequest)
            {
                throw new InvalidDataException("The operation type provided in the device reply is not supported.");
            }

            string className = GetZeroTerminatedString(data, _deviceClassNameOffset, _deviceClassNameLength);
            var macAddress = GetPhysicalAddress(data, _macAddressOffset);
            var staticAddress = GetIpAddress(data, _staticAddressOffset);
            DiscoveryPacketFlags flags = (DiscoveryPacketFlags)(data[_flagsOffset] | (data[_flagsOffset + 1] << 8));
            flags &= DiscoveryPacketFlags.KnownFlags;
            string hostname = GetZeroTerminatedString(data, _nameOffset, _nameLength);
            int port = data[_portOffset] | (data[_portOffset + 1] << 8);
            var gateway = GetIpAddress(data, _gatewayAddressOffset);
            var subnet = GetIpAddress(data, _subnetMaskOffset);
            int serialAndIdLength = flags.HasFlag(DiscoveryPacketFlags.HasExtendedData) ? _serialLength : _nameLength;
            string serial = GetTerminatedString(data, _serialOffset, serialAndIdLength);

            if (flags.HasFlag(DiscoveryPacketFlags.SupportsKeyBasedSecurity))
            {
                bool usesCustomKey = UseCustomKey((DeviceKeyKind)data[_keyKindOffset]);

                return new DiscoveryPacket(
                    DiscoveryOperation.DiscoveryReply,
                        className, flags, macAddress, serial, hostname, staticAddress, gateway, subnet, port, usesCustomKey);
            }
            else
            {
                string password = GetTerminatedString(data, _passwordOffset, _passwordLength);

                return new DiscoveryPacket(
                    DiscoveryOperation.DiscoveryReply,
                        className, flags, macAddress, serial, hostname, staticAddress, gateway, subnet, port, password);
            }
        }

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

            if (length < 0 || (offset + length) > data.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }

            switch (length)
            {
                case _validPacketSize1:
                case _validPacketSize2:
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(length));
            }
        }

        private static bool UseCustomKey(DeviceKeyKind keyKind)
        {
            return keyKind switch
            {
                DeviceKeyKind.Custom => true,
                DeviceKeyKind.InitialDefault => false,
                _ => throw new InvalidDataException("The given device key kind is not supported."),
            };
        }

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

        private static (char byteType, string header) GetDiscoveryPacketMetadata(DiscoveryPacket packet)
        {
            return packet.Operation switch
            {
                DiscoveryOperation.DiscoveryRequest => (_typeRequest, _askHeader),
                DiscoveryOperation.NetworkConfigChange => (_typeChange, _configurationHeader),
                DiscoveryOperation.PasswordChange => (_typeNewPassword, _configurationHeader),
                _ => throw new ArgumentException("The operation of the given discovery packet is not supported.", nameof(packet.Operation)),
            };
        }

        private static byte[] CreateEmptyBuffer()
        {
            int i;
            byte[] buffer = new byte[_validPacketSize1];

            // Fill buffer with 0. Because of a misconstructed "algorithm" `Blowfish` 0 are used as padding
            for (i = 0; i < buffer.Length; i++)
            {
                buffer[i] = 0;
            }

            // filler bytes
            for (i = 0; i < _fillerOneLength; i++)
            {
                buffer[_fillerOneOffset + i] = 0xFF;
            }

            for (i = 0; i < _fillerTwoLength; i++)
            {
                buffer[_fillerTwoOffset + i] = 0xFF;
            }

            return buffer;
        }

        private static string GetZeroTerminatedString(byte[] buffer, int offset, int maxLen)
        {
            int i;

            for (i = 0; i < maxLen && (offset + i) < buffer.Length; i++)
            {
                if (buffer[offset + i] == '\0')
                {
                    break;
                }
            }

            return Encoding.ASCII.GetString(buffer, offset, i);
        }

        private static string GetTerminatedString(byte[] buffer, int offset, int maxLen)
        {
            int i;

            for (i = 0; i < maxLen && (offset + i) < buffer.Length; i++)
            {
                var c = buffer[offset + i];
                if (c == '\0' || c == 0x7F || c == 0xFF)
                {
                    break;
                }
            }

            return Encoding.ASCII.GetString(buffer, offset, i);
        }

        private static IPAddress GetIpAddress(byte[] buffer, int offset)
        {
            return new IPAddress((long)(buffer[offset] | (uint)(buffer[offset + 1] << 8) | (uint)(buffer[offset + 2] << 16) | (uint)(buffer[offset + 3] << 24)));
        }

        private static PhysicalAddress GetPhysicalAddress(byte[] address, int offset)
        {
            var buffer = new byte[_macAddressSize];
            Array.Copy(address, offset, buffer, 0, _macAddressSize);
            return new PhysicalAddress(buffer);
        }
    }
}
