/*
 * Frames a service payload for multiplexing with a three-byte header: a marker choosing the Normal
 * or Secure service layer, the service id, and a count of optional header bytes that follow.
 * Deserialize first checks the buffer with DoesBufferContainsMuxPacket, maps the marker to a
 * layer, skips the optional bytes and copies the rest as payload. Serialize writes the header with
 * no optional bytes.
 */
using System;
using System.Linq;

using Ixdalin.Net.Amc.Communications.ServiceInventory;

namespace Ixdalin.Net.Amc.Communications.Layers.Multiplex
{
    internal sealed class MultiplexPacket
    {
        private const byte _marker = 0x4D; // 4D = M
        private const byte _secureMarker = 0x53; // 53 = S

        public ServiceIdentifier Service { get; }

        public byte[] Payload { get; }

        internal const int HeaderSize = 3;

        public MultiplexPacket(ServiceIdentifier serviceIdentifier, byte[] buffer = null)
        {
            Service = serviceIdentifier;
            // A null buffer becomes an empty payload, so Serialize can always append it.
            Payload = buffer ?? Array.Empty<byte>();
        }

        public static MultiplexPacket Deserialize(Span<byte> buffer)
        {
            if (!DoesBufferContainsMuxPacket(buffer))
            {
                throw new InvalidProgramException("Cannot handle non Multiplex packet");
            }

            int headerSize = HeaderSize;
            ServiceLayer serviceLayer;
            switch (buffer[0])
            {
                case _marker:
                    serviceLayer = ServiceLayer.Normal;
                    break;
                case _secureMarker:
                    serviceLayer = ServiceLayer.Secure;
                    break;
                default:
                    throw new FormatException("Invalid marker");
            }

            ServiceIdentifier serviceIdentifier = new ServiceIdentifier(buffer[1], serviceLayer);

            byte optionalBytesCount = buffer[2];
            // Optional bytes extend the header: for bytes 4D 07 02 A B C, headerSize is 5 and the
            // payload is just C.
            headerSize += optionalBytesCount;

            // omit optional bytes
            byte[] payload = new byte[buffer.Length - headerSize];
            Array.Copy(buffer.ToArray(), headerSize, payload, 0, buffer.Length - headerSize);

            return new MultiplexPacket(serviceIdentifier, payload);
        }

        public static bool DoesBufferContainsMuxPacket(Span<byte> buffer)
        {
            // The last test keeps the declared optional bytes inside the buffer, so the payload
            // length computed in Deserialize is never negative.
            return buffer.Length >= HeaderSize
                && (buffer[0] == _marker || buffer[0] == _secureMarker)
                && buffer.Length - HeaderSize >= buffer[2];
        }

        public byte[] Serialize()
        {
            return new byte[]
            {
                // marker
                Service.ServiceLayer == ServiceLayer.Normal ? _marker : _secureMarker,

                // header
                Service.ServiceId,

                // header continued bytes (could be empty)
                0
            }.Concat(Payload).ToArray();
        }
    }
}
