/*
* Turns the start of a firmware image into a FirmwareMetadata. The stream path reads the first 680
* bytes, and Code43.Convert4To3 turns them into a 512-byte header. Fixed offsets in that header
* give the classic version and an optional flags word. Only when the flags include
* HasModernVersion do they also give the modern version and variant texts. Each entry point checks
* its input size and hands on to the next, so callers can start from a stream, from encoded bytes
* or from a decoded header.
*/
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using Ixdalin.Net.Amc.Communications.Legacy;

namespace Ixdalin.Net.Amc.Communications.FirmwareManagement
{
    public static class FirmwareMetadataExtractor
    {
        /// Encoded and decoded header sizes; every offset used below indexes the decoded 512-byte form.
        private const int _encodedFirmwareHeaderSize = 680;
        private const int _decodedFirmwareHeaderSize = 512;

        public static FirmwareMetadata FromFirmwareStreamHeader(Stream firmwareStream)
        {
            if (firmwareStream == null)
            {
                throw new ArgumentNullException(nameof(firmwareStream));
            }
            if (firmwareStream.CanSeek && firmwareStream.Length < _encodedFirmwareHeaderSize)
            {
                throw new ArgumentException("The given stream cannot contain firmware metadata.", nameof(firmwareStream));
            }
            if (firmwareStream.CanRead == false)
            {
                throw new ArgumentException("Cannot read data from the given stream.");
            }
            // A seekable stream is rewound so the header is always read from offset 0; a
            // non-seekable one has neither length nor position and is taken to sit at its start.
            if (firmwareStream.CanSeek && firmwareStream.Position != 0)
            {
                firmwareStream.Seek(0, SeekOrigin.Begin);
            }

            byte[] buffer = new byte[_encodedFirmwareHeaderSize];
            firmwareStream.ReadExactly(buffer, 0, _encodedFirmwareHeaderSize);

            return FromEncodedFirmwareHeader(buffer);
        }

        public static FirmwareMetadata FromEncodedFirmwareHeader(ReadOnlySpan<byte> encodedHeader)
        {
            // Only the first 680 bytes are decoded. Any bytes after them are ignored.
            if (encodedHeader.Length < _encodedFirmwareHeaderSize)
            {
                throw new ArgumentException("The given header cannot contain firmware metadata.", nameof(encodedHeader));
            }

            // Code43.Convert4To3 decodes the 680 encoded bytes into this 512-byte buffer, which
            // the decoded-length check then accepts.
            byte[] buffer = new byte[_decodedFirmwareHeaderSize];
            Code43.Convert4To3(encodedHeader.Slice(0, _encodedFirmwareHeaderSize), buffer);

            return FromFirmwareHeader(buffer);
        }

        // Only the first 680 bytes are converted; anything after them is ignored.
        public static FirmwareMetadata FromFirmwareHeader(ReadOnlySpan<byte> header)
        {
            if (header.Length < _decodedFirmwareHeaderSize)
            {
                throw new ArgumentException("The given header cannot contain firmware metadata.", nameof(header));
            }

            FirmwareVersion classicVersion = ExtractClassicFirmwareVersion(header);
            ExtendedFirmwareFlags extendedFlags = ExtractExtendedFlags(header);

            string? modernVersion = null;
            string? modernVariant = null;

            // Without this flag the modern fields are never read and stay null, so callers can
            // tell "absent" apart from an empty string.
            // Without the HasModernVersion flag both texts stay null rather than empty.
            if (extendedFlags.HasFlag(ExtendedFirmwareFlags.HasModernVersion))
            {
                // modern firmware is available
                modernVersion = ExtractModernFirmwareVersion(header);
                modernVariant = ExtractModernFirmwareVariant(header);
            }

            return new FirmwareMetadata(classicVersion,
                                        modernVersion, modernVariant,
                                        extendedFlags.HasFlag(ExtendedFirmwareFlags.SupportsSmartSec));
        }

        private static FirmwareVersion ExtractClassicFirmwareVersion(ReadOnlySpan<byte> header)
        {
            // Bytes 32 to 51. Unlike the modern fields, this text is passed on untrimmed.
            // Bytes 32 to 51 hold the 20-character classic version; FirmwareVersion throws if its
            // separators or numeric fields are not as expected.
            return new FirmwareVersion(Encoding.ASCII.GetString(header.Slice(32, 20)));
        }

        private static string ExtractModernFirmwareVersion(ReadOnlySpan<byte> header)
        {
            // Bytes 352 to 415. Trailing NULs and spaces are trimmed, so an all-padding field
            // becomes an empty string, not null.
            // Bytes 352 to 415, with trailing NUL and space padding trimmed, so a field of padding
            // alone gives an empty string.
            return Encoding.ASCII.GetString(header.Slice(352, 64)).TrimEnd('\0', ' ');
        }

        private static string ExtractModernFirmwareVariant(ReadOnlySpan<byte> header)
        {
            // Bytes 320 to 351, trimmed the same way as the modern version.
            return Encoding.ASCII.GetString(header.Slice(320, 32)).TrimEnd('\0', ' ');
        }

        private static ExtendedFirmwareFlags ExtractExtendedFlags(ReadOnlySpan<byte> header)
        {
            // Bytes 17 to 19 must hold the marker "FFS". Without it the header carries no extended
            // flags, so the modern version, the variant and secure key support all read as absent.
            if (header[17] != 'F' || header[18] != 'F' || header[19] != 'S')
            {
                return ExtendedFirmwareFlags.None;
            }

            // The flags are a 16-bit little-endian value at bytes 20 and 21. Only those two bytes
            // are read, though the slice runs to the end of the header.
            return (ExtendedFirmwareFlags)BinaryPrimitives.ReadUInt16LittleEndian(header.Slice(20));
        }
    }
}
