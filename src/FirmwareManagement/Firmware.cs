/*
 * Wraps a seekable, readable firmware stream together with its metadata and hands it out in
 * blocks. The public constructor parses the metadata from the stream header, while the internal
 * one takes metadata that is already known. The download states then pull pages with
 * GetDataBlockAsync. This class keeps the stream reference and never disposes it.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.Net.Amc.Communications.FirmwareManagement;

/// <summary>
/// A data structure describing an AMC firmware.
/// </summary>
public sealed class Firmware
{
    /// <summary>
    /// Gets metadata contained inside the firmware.
    /// </summary>
    public FirmwareMetadata Metadata { get; }

    private readonly Stream _data;

    internal int Length { get; }

	/// <summary>
	/// Initializes an instance of the <see cref="Firmware"/> class.
	/// </summary>
	/// <param name="data">Firmware data.</param>
	public Firmware(Stream data)
	{
		if (data == null) throw new ArgumentNullException(nameof(data));
		if (data.Length == 0) throw new ArgumentException("Value cannot be an empty collection.", nameof(data));
		if (!data.CanSeek) throw new ArgumentException("The stream connected to data is not seekable.");
		if (!data.CanRead) throw new ArgumentException("The stream connected to data is not readable.");

		_data = data;

		// Length is captured once here as an int.
		Length = (int)_data.Length;

		// Parsing leaves the stream positioned after the header; GetDataBlockAsync seeks before
		// every read, so that position does not matter.
		Metadata = FirmwareMetadataExtractor.FromFirmwareStreamHeader(data);
	}
    /// <summary>
    /// Initializes an instance of the <see cref="Firmware"/> class.
    /// </summary>
    /// <param name="data">Firmware data.</param>
	/// <param name="metadata">Firmware metadata.</param>
	internal Firmware(Stream data, FirmwareMetadata metadata)
	{
		if (data == null) throw new ArgumentNullException(nameof(data));
		if (data.Length == 0) throw new ArgumentException("Value cannot be an empty collection.", nameof(data));
		if (!data.CanSeek) throw new ArgumentException("The stream connected to data is not seekable.");
		if (!data.CanRead) throw new ArgumentException("The stream connected to data is not readable.");

		_data = data;

		Length = (int)_data.Length;

		Metadata = metadata ?? throw new ArgumentNullException(nameof(metadata));
	}

    internal async Task<byte[]> GetDataBlockAsync(int offset, int length, CancellationToken cancellationToken)
    {
        if (offset < 0 || offset >= _data.Length) throw new ArgumentOutOfRangeException(nameof(offset));
        // The block must lie wholly inside the stream: with 1300 bytes, offset 1024 and length 512
        // throws because 1536 exceeds 1300, while length 276 is accepted.
        if (length < 1 || offset + length > _data.Length) throw new ArgumentOutOfRangeException(nameof(length));

        byte[] block = new byte[length];
        // Every call moves the one shared stream position, so calls must not overlap.
        _data.Seek(offset, SeekOrigin.Begin);
        await _data.ReadAsync(block, 0, length, cancellationToken).ConfigureAwait(false);
        return block;
    }
}
