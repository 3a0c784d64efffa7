using Ixdalin.Net.Amc.Communications.ServiceInventory;
using System;
using System.Linq;

namespace Ixdalin.Net.Amc.Communications.Layers.Multiplex
{
    /// <remarks>
    /// Packet layout: Header (3 byte) + [extra data (length given in the header)] + Data
    /// </remarks>
    internal sealed class MultiplexPacket
    {
        public ServiceIdentifier Service { get; }
        public byte[] Payload { get; }

        private const byte _marker = 0x4d; // 'M'
        private const byte _secureMarker = 0x53; // 'S'

        internal const int HeaderSize = 3;

        public MultiplexPacket(ServiceIdentifier serviceIdentifier, byte[] buffer = null)
        {
            this.Service = serviceIdentifier;
            this.Payload = buffer ?? Array.Empty<byte>();
        }

        public static MultiplexPacket Deserialize(Span<byte> buffer)
        {
            if (!DoesBufferContainsMuxPacket(buffer))
            {
                throw new InvalidProgramException("Cannot handle non Multiplex packet");
            }

            var headerOffset = HeaderSize;
            var serviceLayer = buffer[0] switch
            {
                _marker => ServiceLayer.Normal,
                _secureMarker => ServiceLayer.Secure,
                _ => throw new FormatException("Invalid marker"),
            };
            var serviceIdentifier = new ServiceIdentifier(buffer[1], serviceLayer);
            byte extraHeaderSize = buffer[2];

            // extra data and build Payload
            headerOffset += extraHeaderSize;
            var dataSize = buffer.Length - headerOffset;
            byte[] data = new byte[dataSize];
            Array.Copy(buffer.ToArray(), headerOffset, data, 0, dataSize);

            return new MultiplexPacket(serviceIdentifier, data);
        }

        public static bool DoesBufferContainsMuxPacket(Span<byte> buffer)
        {
            return buffer.Length >= HeaderSize
                && (buffer[0] == _marker || buffer[0] == _secureMarker)
                && buffer.Length - HeaderSize >= buffer[2];
        }

        public byte[] Serialize()
        {
            var buffer = new byte[]
            {
                (this.Service.ServiceLayer == ServiceLayer.Normal ? _marker : _secureMarker),
                this.Service.ServiceId,
                0, // extraMuxHeaderSize, currently unused
            };

            return buffer.Concat(this.Payload).ToArray();
        }
    }
}
