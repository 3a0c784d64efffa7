#region

using System;
using JetBrains.Annotations;

#endregion

namespace Ixdalin.Net.Amc.Communications.Legacy
{
    /// <summary>
    /// Maps arrays of 3 bytes to 4 bytes. Useful for transmitting binary data in text
    /// mode such as SMS or email, because all resulting bytes are in printable range.
    /// </summary>
    internal static class Code43
    {
        [UsedImplicitly]
        private const int _maxEncodableSize = 1610612735;

        // Each block contains 24 bits == 8 bits from octet1 + 8 bits from octet2 + 8 bits from octet3
        private const int _bytesPerDecodedBlock = 3;
        private const int _bytesPerEncodedBlock = 4; // Code43 String Bytes: 4

        // Returns the length of the encoded data without additional '=' paddings
        public static int GetEncodedDataLength(int dataSize)
        {
            if (dataSize < 0 || dataSize > _maxEncodableSize)
            {
                throw new ArgumentOutOfRangeException(nameof(dataSize));
            }

            var length = (dataSize / _bytesPerDecodedBlock) * _bytesPerEncodedBlock;
            switch (dataSize % _bytesPerDecodedBlock)
            {
                case 0:
                    break;
                case 1:
                    length += 2;
                    break;
                case 2:
                    length += 3;
                    break;
                default:
                    throw new NotImplementedException("This should never happen");
            }

            return length;
        }

        [NotNull]
        public static byte[] Convert3To4([NotNull] ReadOnlySpan<byte> data)
        {
            var encodedData = new byte[GetEncodedDataLength(data.Length)];
            Convert3To4(data, encodedData);

            return encodedData;
        }

        // Encodes blocks of three bytes into four printable bytes
        public static int Convert3To4(ReadOnlySpan<byte> data, Span<byte> encodedData)
        {
            var encodedDataLength = GetEncodedDataLength(data.Length);
            if (encodedData.Length < encodedDataLength)
            {
                throw new ArgumentException("Target buffer too small to store encoded data", nameof(encodedData));
            }

            // Save result for starting position of translaten in array of bytes
            var resultStartingPosition = encodedData;

            // Process till there are less complete 3bytes blocks
            while (data.Length >= _bytesPerDecodedBlock)
            {
                encodedData[0] = data[0];
                encodedData[1] = (byte) ((data[0] >> 6) | (data[1] << 2));
                encodedData[2] = (byte) ((data[1] >> 4) | (data[2] << 4));
                encodedData[3] = (byte) (data[2] >> 2);

                data = data.Slice(_bytesPerDecodedBlock, data.Length - _bytesPerDecodedBlock);

                // This sets the encodedData to start from the next byte that data will be translating to
                encodedData = encodedData.Slice(_bytesPerEncodedBlock, encodedData.Length - _bytesPerEncodedBlock);
            }

            // If there is one byte remaining it will still only need 2 converted to encodedData
            if (data.Length >= 1)
            {
                encodedData[0] = data[0];
                encodedData[1] = (byte) (data[0] >> 6);
            }

            // If there are two bytes remaining, third encodedData will only have 4 bits
            if (data.Length == 2)
            {
                encodedData[1] = (byte) (encodedData[1] | (data[1] << 2));
                encodedData[2] = (byte) (data[1] >> 4);
            }

            for (var byteCounter = 0; byteCounter < encodedDataLength; ++byteCounter)
            {
                resultStartingPosition[byteCounter] =
                    (byte) ((resultStartingPosition[byteCounter] & 0x3F) | 0x40); //mapping
            }

            // Returns the number of elements successfully copied into the destination (same as input parameter)
            return encodedDataLength;
        }

        // Returns the length of data without additional decoding parameters
        public static int GetDecodedDataLength(int encodedDataSize)
        {
            if (encodedDataSize < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(encodedDataSize));
            }

            var length = (encodedDataSize / _bytesPerEncodedBlock) * _bytesPerDecodedBlock;
            switch (encodedDataSize % _bytesPerEncodedBlock)
            {
                case 0:
                    break;
                case 1:
                    throw new ArgumentOutOfRangeException(nameof(encodedDataSize), "Incomplete encoded");
                case 2:
                    length += 1;
                    break;
                case 3:
                    length += 2;
                    break;
                default:
                    throw new NotImplementedException("This should never happen");
            }

            return length;
        }

        [NotNull]
        public static byte[] Convert4To3([NotNull] ReadOnlySpan<byte> encodedData)
        {
            var decodedData = new byte[GetDecodedDataLength(encodedData.Length)];
            Convert4To3(encodedData, decodedData);

            return decodedData;
        }

        public static int Convert4To3(
            [NotNull] byte[] encodedData,
            int encodedDataOffset,
            int encodedDataLength,
            [NotNull] byte[] data,
            int dataOffset)
        {
            var source = encodedData.AsSpan().Slice(encodedDataOffset, encodedDataLength);
            var target = data.AsSpan().Slice(dataOffset);

            return Convert4To3(source, target);
        }

        public static int Convert4To3(ReadOnlySpan<byte> encodedData, Span<byte> data)
        {
            var numBytesDecoded = GetDecodedDataLength(encodedData.Length);

            if (data.Length < numBytesDecoded)
            {
                throw new ArgumentException("Target buffer too small to store decoded data", nameof(data));
            }

            while (encodedData.Length >= _bytesPerEncodedBlock)
            {
                var e1 = encodedData[0] & 0x3F;
                var e2 = encodedData[1] & 0x3F;
                var e3 = encodedData[2] & 0x3F;
                var e4 = encodedData[3] & 0x3F;

                data[0] = (byte) (e1 | (e2 << 6));
                data[1] = (byte) ((e2 >> 2) | (e3 << 4));
                data[2] = (byte) ((e3 >> 4) | (e4 << 2));

                data = data.Slice(_bytesPerDecodedBlock, data.Length - _bytesPerDecodedBlock);

                encodedData =
                    encodedData.Slice(_bytesPerEncodedBlock, encodedData.Length - _bytesPerEncodedBlock); // new offset
            }

            if (encodedData.Length == 1)
            {
                throw new ArgumentException("Incomplete encoded data", nameof(encodedData));
            }
            else if (encodedData.Length == 2)
            {
                var e1 = encodedData[0] & 0x3F;
                var e2 = encodedData[1] & 0x3F;

                data[0] = (byte) (e1 | (e2 << 6));
            }
            else if (encodedData.Length == 3)
            {
                var e1 = encodedData[0] & 0x3F;
                var e2 = encodedData[1] & 0x3F;
                var e3 = encodedData[2] & 0x3F;

                data[0] = (byte) (e1 | (e2 << 6));
                data[1] = (byte) ((e2 >> 2) | (e3 << 4));
            }

            // All good
            return numBytesDecoded;
        }
    }
}
