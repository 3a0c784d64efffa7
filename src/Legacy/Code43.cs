/*
 * Converts between arbitrary bytes and a 6-bits-per-byte form. Every 3 input bytes (24 bits) are
 * split into four 6-bit groups, and each group is stored as 0x40 plus the group, so every encoded
 * byte lies in 0x40–0x7F. A trailing 1 or 2 input bytes becomes 2 or 3 encoded bytes, with no
 * padding. The length helpers size buffers and reject lengths that cannot occur. The
 * array-returning overloads allocate with them and call the span overloads, which do the bit work.
 * Decoding masks off the top two bits of each byte, so it exactly reverses encoding.
 */
using System;
using System.Text;
namespace Ixdalin.Net.Amc.Communications.Legacy;
/// <summary>
/// Implementation of the Code 4/3 encoding and decoding.
/// Code 4/3 encoding allows to encode 3 bytes into 4 bytes starting every byte with a '1' bit
/// The '1' bit at the begining of each bytes is allowing, after an SSL encoding to get a valid encoded 4 bytes block
/// </summary>
public static class Code43
{
    #region Private Members
    /// <summary>
    /// Upper bound on the input length accepted by GetEncodedDataLength, so every Convert3To4
    /// overload throws ArgumentOutOfRangeException for longer input.
    /// </summary>
    private const int _maxEncodableSize = 1610612735; // 0x5fffffff
    // Each block contains 24 bits == 8 bits from octet1 + 8 bits from octet2 + 8 bits from octet3
    private const int _bytesPerDecodedBlock = 3;
    private const int _bytesPerEncodedBlock = 4;
    #endregion
    /// <summary>
    /// Compute the size of encoded buffer
    /// </summary>
    /// <param name="dataSize">Size of the buffer that needs encoding.</param>
    /// <returns>Size that the encoded buffer needs to have.</returns>
    // Returns the length of the encoded data without additional '=' paddings
    public static int GetEncodedDataLength(int dataSize)
    {
        if ((dataSize < 0) || (dataSize > _maxEncodableSize))
        {
            throw new ArgumentOutOfRangeException(nameof(dataSize));
        }
        // Each full 3-byte group gives 4 bytes, and the switch adds the tail. Example: 5 bytes
        // gives 1*4 = 4, and the remainder of 2 adds 3, for a total of 7; 4 bytes gives 4 + 2 = 6.
        var encodedDataSize = dataSize / _bytesPerDecodedBlock * _bytesPerEncodedBlock;
        switch (dataSize % _bytesPerDecodedBlock)
        {
            case 0:
                break;
            case 1:
                encodedDataSize += 2;
                break;
            case 2:
                encodedDataSize += 3;
                break;
            default:
                // This should never happen. If we get here it means the
                // CLR broke its promise that the remainder of division by 3
                // is going to be in 0..2 range. Keep the exception just in case
                throw new NotImplementedException("This should never happen");
        }
        return encodedDataSize;
    }
    /// <summary>
    /// Encode a buffer.
    /// </summary>
    /// <param name="data">Buffer to be encoded.</param>
    /// <returns>Encoded result buffer.</returns>
    public static byte[] Convert3To4(ReadOnlySpan<byte> data)
    {
        // The buffer is sized exactly, so the capacity check in the span overload always passes.
        var encodedBuffer = new byte[GetEncodedDataLength(data.Length)];
        Convert3To4(data, encodedBuffer);
        return encodedBuffer;
    }
    /// <summary>
    /// Encode a buffer.
    /// </summary>
    /// <param name="data">Buffer to be encoded.</param>
    /// <param name="encodedData">Result buffer to store the encoded source buffer.</param>
    /// <returns>Size of the encoded result buffer.</returns>
    // Encodes blocks of three bytes into four printable bytes
    public static int Convert3To4(ReadOnlySpan<byte> data, Span<byte> encodedData)
    {
        // Capacity is checked up front so the indexing below cannot run past the target. A larger
        // target is allowed, and bytes after the returned length are left untouched.
        int length = GetEncodedDataLength(data.Length);
        if (encodedData.Length < length)
        {
            throw new ArgumentException("Target buffer too small to store encoded data", nameof(encodedData));
        }
        // Keeps the start of the target, because encodedData is sliced forward in the loop and the
        // final pass must revisit every written byte.
        var initArray = encodedData;
        while (data.Length >= 3)
        {
            // Bits are spread low-first. Byte 0 holds bits 0–5 of input 0. Byte 1 holds bits 6–7
            // of input 0 plus bits 0–3 of input 1. Byte 2 holds bits 4–7 of input 1 plus bits 0–1
            // of input 2. Byte 3 holds bits 2–7 of input 2. Stray bits above bit 5 are cleared in
            // the final pass.
            encodedData[0] = data[0];
            encodedData[1] = (byte)((data[0] >> 6) | (data[1] << 2));
            encodedData[2] = (byte)((data[1] >> 4) | (data[2] << 4));
            encodedData[3] = (byte)(data[2] >> 2);
            data = data.Slice(3,data.Length-3);
            encodedData = encodedData.Slice(4, encodedData.Length - 4);
        }
        // A 1-byte tail needs two output bytes to carry its 8 bits; a 2-byte tail also fills a
        // third byte below, matching the +2 and +3 in GetEncodedDataLength.
        // If there is one byte remaining it will still only need 2 converted to encodedData
        // This sets the encodedData to start from the next byte that data will be translating to
        if (data.Length >= 1)
        {
            encodedData[0] = data[0];
            encodedData[1] = (byte)(data[0] >> 6);
        }
        // If there are two bytes remaining, third encodedData will only have 4 bits
        if (data.Length == 2)
        {
            encodedData[1] |= (byte)(data[1] << 2);
            encodedData[2] = (byte)(data[1] >> 4);
        }
        // Clears the top two bits of each written byte and adds 0x40. Example: the single input
        // byte 0xFF gives raw bytes 0xFF and 0x03, which become 0x7F and 0x43.
        for (var n = 0; n < length; n++)
        {
            initArray[n] = (byte)((initArray[n] & 0b0011_1111) + 0x40);
        }
        return length;
    }
    /// <summary>
    /// Compute the size of the decoded buffer
    /// </summary>
    /// <param name="encodedDataSize">Encoded buffer size.</param>
    /// <returns>Decoded buffer size.</returns>
    // Returns the length of data without additional decoding parameters
    // Returns the number of elements successfully copied into the destination (same as input parameter)
    public static int GetDecodedDataLength(int encodedDataSize)
    {
        if (encodedDataSize < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(encodedDataSize));
        }
        // This is the inverse of GetEncodedDataLength: 7 encoded bytes give 1*3 = 3, plus 2 for
        // the remainder of 3, for a total of 5. A remainder of 1 cannot come from encoding,
        // because one leftover byte carries only 6 bits.
        var decodedDataSize = encodedDataSize / _bytesPerEncodedBlock * _bytesPerDecodedBlock;
        switch (encodedDataSize % _bytesPerEncodedBlock)
        {
            case 0:
                break;
            case 1:
                throw new ArgumentOutOfRangeException(
                    nameof(encodedDataSize),
                    "Incomplete encoded");
            case 2:
                decodedDataSize += 1;
                break;
            case 3:
                decodedDataSize += 2;
                break;
            default:
                // This should never happen. If we get here it means the
                // CLR broke its promise that the remainder of division by 4
                // is going to be in 0..3 range. Keep the exception just in case
                throw new NotImplementedException("This should never happen");
        }
        return decodedDataSize;
    }
    /// <summary>
    /// Decode a buffer.
    /// </summary>
    /// <param name="encodedData">Encoded buffer could be bytes or a string type.</param>
    /// <returns>Decoded result buffer.</returns>
    public static byte[] Convert4To3(ReadOnlySpan<byte> encodedData)
    {
        var decodedBytes = new byte[GetDecodedDataLength(encodedData.Length)];
        Convert4To3(encodedData, decodedBytes);
        return decodedBytes;
    }
    /// <summary>
    /// Decode a buffer.
    /// </summary>
    /// <param name="encodedData">Encoded buffer could be bytes or a string type.</param>
    /// <returns>Decoded result buffer.</returns>
    public static byte[] Convert4To3(ReadOnlySpan<char> encodedData)
    {
        // Each char is written as one ASCII byte into a buffer of the same length, which the
        // byte overload then decodes.
        Span<byte> encodedBytes = new byte[encodedData.Length];
        ASCIIEncoding.ASCII.GetBytes(encodedData, encodedBytes);
        return Convert4To3(encodedBytes);
    }
    /// <summary>
    /// Decode a buffer.
    /// </summary>
    /// <param name="encodedData">Encoded buffer could be bytes or a string type.</param>
    /// <param name="encodedDataOffset">Encoded data offset.</param>
    /// <param name="encodedDataLength">Encoded data length.</param>
    /// <param name="data">Result buffer to store the decoded source buffer.</param>
    /// <param name="dataOffset">Decoded data offset.</param>
    /// <returns>Size of the decoded result buffer.</returns>
    public static int Convert4To3(ReadOnlySpan<byte> encodedData, int encodedDataOffset, int encodedDataLength, Span<byte> data, int dataOffset)
    {
        // Span.Slice throws ArgumentOutOfRangeException if the offset or length falls outside the
        // spans. The return value is the count of decoded bytes written from dataOffset onward.
        var encodedBytes = encodedData.Slice(encodedDataOffset, encodedDataLength);
        var decodedBytes = data.Slice(dataOffset);
        return Convert4To3(encodedBytes, decodedBytes);
    }
    /// <summary>
    /// Decode a buffer.
    /// </summary>
    /// <param name="encodedData">Encoded buffer could be bytes or a string type.</param>
    /// <param name="data">Result buffer to store the decoded source buffer.</param>
    /// <returns>Size of the decoded result buffer.</returns>
    public static int Convert4To3(ReadOnlySpan<byte> encodedData, Span<byte> data)
    {
        // The length check also rejects a remainder of 1 before any byte is written, and it
        // ensures the target is large enough for the unchecked indexing below.
        int resultLen = GetDecodedDataLength(encodedData.Length);
        if (data.Length < resultLen)
        {
            throw new ArgumentException("Target buffer too small to store decoded data", nameof(data));
        }
        while (encodedData.Length >= 4)
        {
            // Each part keeps only its low 6 bits, which drops the 0x40 offset; the shifts then
            // reassemble the 24 bits in the order Convert3To4 split them.
            var part1 = (byte)(encodedData[0] & 0b0011_1111);
            var part2 = (byte)(encodedData[1] & 0b0011_1111);
            var part3 = (byte)(encodedData[2] & 0b0011_1111);
            var part4 = (byte)(encodedData[3] & 0b0011_1111);
            data[0] = (byte)(part1 | (part2 << 6));
            data[1] = (byte)((part2 >> 2) | (part3 << 4));
            data[2] = (byte)((part3 >> 4) | (part4 << 2));
            data = data.Slice(3, data.Length - 3);
            encodedData = encodedData.Slice(4, encodedData.Length - 4);
        }
        if (encodedData.Length >= 1)
        {
            if (encodedData.Length == 1)
                throw new ArgumentException("Incomplete encoded data", nameof(encodedData));
            if (encodedData.Length == 2)
            {
                // Example: encoded 0x7F and 0x43 give parts 0x3F and 0x03, and 0x3F | (0x03 << 6)
                // is 0xFF.
                byte part1 = (byte)(encodedData[0] & 0b0011_1111);
                byte part2 = (byte)(encodedData[1] & 0b0011_1111);
                data[0] = (byte)(part1 | (part2 << 6));
            }
            else
            {
                byte part1 = (byte)(encodedData[0] & 0b0011_1111);
                byte part2 = (byte)(encodedData[1] & 0b0011_1111);
                byte part3 = (byte)(encodedData[2] & 0b0011_1111);
                data[0] = (byte)(part1 | (part2 << 6));
                data[1] = (byte)((part2 >> 2) | (part3 << 4));
            }
        }
        return resultLen;
    }
}
