namespace Ixdalin.Net.Amc.Communications.NetworkConfiguration
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;

    /// <summary>
    /// Builds the fixed 30-byte settings payload for the secure network configuration service.
    /// </summary>
    internal sealed class NetworkSettingsSerializer : INetworkSettingsSerializer
    {
        [Flags]
        private enum ConfigurationFlags
        {
            /// <summary>
            /// These bit values are written into the flags byte at offset 14.
            /// </summary>
            UseDhcp = 1,
            UseGateway = 2
        }

        private const int _addressOffset = 0;
        private const int _addressLength = 4;

        private const int _subnetOffset = 4;
        private const int _subnetLength = 4;

        private const int _gatewayOffset = 8;
        private const int _gatewayLength = 4;

        private const int _portOffset = 12;
        private const int _portLength = 2;

        private const int _flagsOffset = 14;
        private const int _flagsLength = 1;

        private const int _reservedOffset = 15;
        private const int _reservedLength = 1;

        private const int _nameOffset = 16;
        private const int _nameLength = 14;

        /// <summary>
        /// 4 + 4 + 4 + 2 + 1 + 1 + 14 = 30 bytes: address, mask, gateway, port, flags, reserved,
        /// name.
        /// </summary>
        private const int _totalLength = 30;
        private const int _addressSize = 4;

        public byte[] Serialize(NetworkSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            // Each address is copied as exactly four bytes, so IPv6 addresses are rejected.
            if (AddressFamily.InterNetwork != settings.StaticAddress.AddressFamily)
            {
                throw new ArgumentException("Only IPv4 network addresses are supported.", nameof(settings.StaticAddress));
            }

            if (AddressFamily.InterNetwork != settings.GatewayAddress.AddressFamily)
            {
                throw new ArgumentException("Only IPv4 network addresses are supported.", nameof(settings.GatewayAddress));
            }

            if (AddressFamily.InterNetwork != settings.SubnetMask.AddressFamily)
            {
                throw new ArgumentException("Only IPv4 network addresses are supported.", nameof(settings.SubnetMask));
            }

            if (string.IsNullOrEmpty(settings.Hostname))
            {
                throw new ArgumentNullException(nameof(settings.Hostname), "The hostname is empty");
            }

            // Each non-ASCII character becomes one replacement byte, so the length check counts
            // one byte per character.
            byte[] hostnamePayload = Encoding.ASCII.GetBytes(settings.Hostname);
            // A name of up to 14 bytes fits; a shorter name is followed by zero bytes, and a
            // 14-byte name has no terminator.
            if (hostnamePayload.Length > _nameLength)
            {
                throw new ArgumentException("The hostname is too long.", nameof(settings.Hostname));
            }

            var payload = new byte[_totalLength];

            SerializeToBuffer(payload, _addressOffset, settings.StaticAddress);
            SerializeToBuffer(payload, _subnetOffset, settings.SubnetMask);
            SerializeToBuffer(payload, _gatewayOffset, settings.GatewayAddress);
            // The port is written low byte first: 8080 (0x1F90) becomes 0x90, 0x1F.
            SerializeToBuffer(payload, _portOffset, (ushort)settings.Port);
            payload[_reservedOffset] = 0; // reserved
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

            Array.Copy(hostnamePayload, 0, payload, _nameOffset, hostnamePayload.Length);

            return payload;
        }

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

            // Low byte at the lower offset, then the high byte.
            buffer[offset] = (byte)(value & 0xff);
            buffer[offset + 1] = (byte)((value & 0xff00) >> 8);
        }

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

            byte[] addressBytes = value.GetAddressBytes();
            for (int i = 0; i < _addressSize; i++)
            {
                buffer[offset + i] = addressBytes[i];
            }
        }
    }
}
