/*
 * Builds firmware files in the layout the device expects and checks that Firmware and
 * FirmwareMetadataExtractor read them. FirmwareFiles.Create fills a 512-byte header with an
 * optional marker and flags, the classic version, and the modern variant and version texts. It
 * appends seeded random data and converts the whole with Code43.Convert3To4. The tests cover
 * reading metadata with and without the marker and through a stream that neither seeks nor reads
 * more than 100 bytes at a time. They also cover decoding a large file through both Convert4To3
 * overloads, and the exceptions for a truncated file and malformed versions.
 */
using System.Text;
using Ixdalin.Net.Amc.Communications.FirmwareManagement;
using Ixdalin.Net.Amc.Communications.Legacy;
using Xunit;

namespace Ixdalin.Net.Amc.Communications.Tests;

/// <summary>
/// Firmware files as the device expects them: Code43 text of a 512-byte header followed by the image.
/// </summary>
internal static class FirmwareFiles
{
    public const string ClassicVersion = "02.07abc01.02.03wxyz";

    /// <param name="flags">The header's flags; null: no "FFS" marker, so no flags.</param>
    public static byte[] Create(string classicVersion = ClassicVersion, int dataLength = 1000, ushort? flags = 0x14)
    {
        // Header layout written below: marker at 17, flags little-endian at 20 and 21, classic
        // version at 32, variant at 320, modern version at 352; all other bytes stay zero.
        var header = new byte[512];
        if (flags != null)
        {
            Encoding.ASCII.GetBytes("FFS").CopyTo(header, 17);
            header[20] = (byte)flags; // 0x04 modern version present, 0x10 SmartSec
            header[21] = (byte)(flags >> 8);
        }

        Encoding.ASCII.GetBytes(classicVersion).CopyTo(header, 32);
        Encoding.ASCII.GetBytes("variant-b").CopyTo(header, 320);
        // The trailing space is not part of the version read back:
        // FirmwareReadsMetadataAndVersionFromTheFileHeader expects "7.1.0".
        Encoding.ASCII.GetBytes("7.1.0 ").CopyTo(header, 352);
        var data = new byte[dataLength];
        // The fixed seed makes the data the same on every run.
        new Random(7).NextBytes(data);
        return Code43.Convert3To4(header.Concat(data).ToArray());
    }
}

public class FirmwareFileTests
{
    [Fact]
    public void FirmwareReadsMetadataAndVersionFromTheFileHeader()
    {
        var firmware = new Firmware(new MemoryStream(FirmwareFiles.Create()));

        Assert.Equal(FirmwareFiles.ClassicVersion, firmware.Metadata.FirmwareVersion.Version);
        // The display form keeps the digit groups around the letters, joined by a space, and drops
        // the letters themselves.
        Assert.Equal("02.07 01.02.03", firmware.Metadata.FirmwareVersion.DisplayVersion);
        // FirmwareType 2 and MajorVersion 7 come from the "02" and "07" fields of the version.
        Assert.Equal(2, firmware.Metadata.FirmwareVersion.FirmwareType);
        Assert.Equal(7, firmware.Metadata.FirmwareVersion.MajorVersion);
        Assert.Equal("7.1.0", firmware.Metadata.ModernVersionText);
        Assert.Equal("variant-b", firmware.Metadata.ModernVariantText);
        Assert.True(firmware.Metadata.IsSmartSecSupported);
    }

    [Fact]
    public void HeaderWithoutMarkerHasNoModernVersionAndNoSmartSec()
    {
        var metadata = FirmwareMetadataExtractor.FromFirmwareStreamHeader(new MemoryStream(FirmwareFiles.Create(flags: null)));

        Assert.Equal(FirmwareFiles.ClassicVersion, metadata.FirmwareVersion.Version);
        Assert.Null(metadata.ModernVersionText);
        Assert.Null(metadata.ModernVariantText);
        Assert.False(metadata.IsSmartSecSupported);
    }

    [Fact]
    public void AStreamThatCannotSeekAndReadsInPiecesGivesTheWholeHeader()
    {
        var metadata = FirmwareMetadataExtractor.FromFirmwareStreamHeader(new PieceByPieceStream(FirmwareFiles.Create()));

        Assert.Equal(FirmwareFiles.ClassicVersion, metadata.FirmwareVersion.Version);
        Assert.Equal("7.1.0", metadata.ModernVersionText);
    }

    [Fact]
    public void AFirmwareSizedTextDecodesThroughTheCharOverload()
    {
        // Ten million data bytes give a large text, and the char and byte overloads must decode it
        // to equal results.
        var file = FirmwareFiles.Create(dataLength: 10_000_000);

        var decoded = Code43.Convert4To3(Encoding.ASCII.GetString(file).AsSpan());

        Assert.Equal(Code43.Convert4To3(file.AsSpan()), decoded);
    }

    [Fact]
    public void MalformedFilesAreRejected()
    {
        var tooShort = FirmwareFiles.Create().AsSpan(0, 679).ToArray();
        var shortError = Assert.Throws<ArgumentException>(() => new Firmware(new MemoryStream(tooShort)));
        Assert.Equal("firmwareStream", shortError.ParamName);

        // Replacing the '.' after the type with '-' hits the separator check; a non-numeric "xx"
        // type hits the type check.
        var badVersion = Assert.Throws<ArgumentException>(() => new Firmware(new MemoryStream(FirmwareFiles.Create("02-07abc01.02.03wxyz"))));
        Assert.StartsWith("Missing field separator in version", badVersion.Message);

        var badType = Assert.Throws<ArgumentException>(() => new Firmware(new MemoryStream(FirmwareFiles.Create("xx.07abc01.02.03wxyz"))));
        Assert.StartsWith("Unexpected type in version", badType.Message);
    }
}

/// <summary>A stream that gives at most 100 bytes a read; unless it can seek, like a pipe's, it has no length or position.</summary>
internal sealed class PieceByPieceStream(byte[] data, bool canSeek = false) : MemoryStream(data)
{
    public override bool CanSeek => canSeek;

    /// <summary>
    /// Without seeking, Length and Position throw as they would for a pipe, so a reader cannot size
    /// the stream in advance.
    /// </summary>
    public override long Length => canSeek ? base.Length : throw new NotSupportedException();

    public override long Position
    {
        get => canSeek ? base.Position : throw new NotSupportedException();
        set => base.Position = canSeek ? value : throw new NotSupportedException();
    }

    /// <summary>
    /// Both Read overloads cap a call at 100 bytes, so a reader has to loop to fill a buffer.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 100));

    public override int Read(Span<byte> buffer) => base.Read(buffer[..Math.Min(buffer.Length, 100)]);
}
