/*
 * Converts AccessManagementPacket instances to and from a byte layout of two type bytes followed
 * by ASCII data.
 */
using System;
using System.Text;

namespace Ixdalin.Net.Amc.Communications.AccessManagement
{
    internal sealed class AccessManagementPacketSerializer : IAccessPacketSerializer
    {
        private const int _typeOffset = 0;

        private const int _typeLength = 2;

        private const int _dataOffset = 2;

        public byte[] Serialize(IAccessPacket accessPacket)
        {
            if (accessPacket == null)
            {
                throw new ArgumentNullException(nameof (accessPacket));
            }

            // Only AccessManagementPacket is accepted, because the layout reads its Type and Data
            // directly.
            if (!(accessPacket is AccessManagementPacket accessManagementPacket))
            {
                throw new InvalidCastException("Invalid packet type.");
            }

            // Layout: Type[0], Type[1], then the data bytes. Example: type "AB" with data "xyz"
            // gives a 5-byte array, with 'A' at 0, 'B' at 1 and "xyz" at 2..4. Each type char is
            // cast to byte, so only its low 8 bits are kept, and Type needs at least two
            // characters.
            int length = accessManagementPacket.Data.Length;
            byte[] array = new byte[_dataOffset + length];
            array[_typeOffset] = (byte)accessManagementPacket.Type[0];
            array[_typeOffset + 1] = (byte)accessManagementPacket.Type[1];
            Encoding.ASCII.GetBytes(accessManagementPacket.Data, 0, length, array, _dataOffset);
            return array;
        }

        public IAccessPacket Deserialize(byte[] buffer, int offset, int size)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException(nameof (buffer));
            }

            if (offset < 0)
            {
                throw new ArgumentOutOfRangeException("offset");
            }

            if (offset > buffer.Length)
            {
                throw new ArgumentOutOfRangeException("offset");
            }

            // A buffer slice shorter than the two type bytes is rejected; exactly two bytes yields
            // an empty data string.
            if (size < _typeLength)
            {
                throw new ArgumentOutOfRangeException("size");
            }

            if (size + offset > buffer.Length)
            {
                throw new ArgumentOutOfRangeException("size");
            }

            string type = new string(new char[_typeLength]
            {
                (char)buffer[offset],
                (char)buffer[offset + 1]
            });

            // Example: offset 3, size 5 reads the type from buffer[3] and buffer[4], then 3 ASCII
            // bytes from buffer[5].
            int count = size - _dataOffset;
            string data = Encoding.ASCII.GetString(buffer, offset + _dataOffset, count);

            return new AccessManagementPacket(type, data);
        }
    }
}
