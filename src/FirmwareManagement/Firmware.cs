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

namespace Ixdalin.Net.Amc.Communications.FirmwareManagement
{
    /// <summary>
    /// A class for a firmware data.
    /// </summary>
    public sealed class Firmware
    {
        private readonly Stream _data;

        /// <summary>
        /// Gets the firmware metadata.
        /// </summary>
        public FirmwareMetadata Metadata { get; }

        /// <summary>
        /// Gets the length of the firmware data.
        /// </summary>
        internal int Length { get; }

        /// <summary>
        /// Creates a new instance of upgrade data based on a <see cref="Stream"/>.
        /// </summary>
        /// <param name="data">The byte <see cref="Stream"/> becomes the firmware data.</param>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="data"/> is null;</exception>
        /// <exception cref="ArgumentException">Thrown when: <br/>
        /// - the length of <paramref name="data"/> is 0; <br/>
        /// - the <paramref name="data"/> is not readable; <br/>
        /// - the <paramref name="data"/> is not seekable.
        /// </exception>
        public Firmware(Stream data)
        {
            // The checks run in this order, so an empty stream is reported before one that can't
            // seek or read; Length is read before CanSeek is checked.
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            else if (data.Length == 0)
            {
                throw new ArgumentException("Value cannot be an empty collection.", nameof(data));
            }
            else if (!data.CanSeek)
            {
                throw new ArgumentException("The stream connected to data is not seekable.");
            }
            else if (!data.CanRead)
            {
                throw new ArgumentException("The stream connected to data is not readable.");
            }

            _data = data;

            // The cast assumes the firmware is below 2 GB; a longer stream would overflow into a
            // negative or truncated Length.
            Length = (int)_data.Length;

            // Metadata is read from the stream's header here, which may move the stream position;
            // GetDataBlockAsync always seeks first, so this does not matter later.
            Metadata = FirmwareMetadataExtractor.FromFirmwareStreamHeader(
                firmwareStream: data);
        }

        /// <summary>
        /// Creates a new instance of upgrade data based on a <see cref="Stream"/>.
        /// </summary>
        /// <param name="data">The byte <see cref="Stream"/> becomes the upgrade data.</param>
        /// <param name="metadata">The firmware provided manifest metadata.</param>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="data"/> or <paramref name="metadata"/> are null;</exception>
        /// <exception cref="ArgumentException">Thrown when: <br/>
        /// - the length of <paramref name="data"/> is 0; <br/>
        /// - the <paramref name="data"/> is not readable; <br/>
        /// - the <paramref name="data"/> is not seekable.
        /// </exception>
        internal Firmware(Stream data, FirmwareMetadata metadata)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            else if (data.Length == 0)
            {
                throw new ArgumentException("Value cannot be an empty collection.", nameof(data));
            }
            else if (!data.CanSeek)
            {
                throw new ArgumentException("The stream connected to data is not seekable.");
            }
            else if (!data.CanRead)
            {
                throw new ArgumentException("The stream connected to data is not readable.");
            }

            // The stream is kept, not copied; the caller must keep it open and unmoved until the
            // download finishes.
            _data = data!;
            Length = (int)_data.Length;
            // Metadata is checked last, so a bad stream is reported before a null metadata.
            Metadata = metadata ?? throw new ArgumentNullException(nameof(metadata));
        }

        /// <summary>
        /// Gets the block of data from the current firmware.
        /// </summary>
        /// <param name="offset">Offset position at which to read the amount of bytes specified in the parameter <paramref name="length"/>.</param>
        /// <param name="length">The number of bytes to read from the current data.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The requested data as a byte array.</returns>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when <paramref name="offset"/> is negative or
        /// greater than data length; or when <paramref name="length"/> is negative or zero</exception>
        internal async Task<byte[]> GetDataBlockAsync(int offset, int length, CancellationToken cancellationToken)
        {
            // offset must lie inside the data, and offset + length must not run past the end; for
            // example, with 1000 bytes, offset 512 allows a length of at most 488.
            if (offset < 0 || offset >= _data.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(offset));
            }
            else if (length < 1 || offset + length > _data.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }

            // The block must lie wholly inside the stream: with 1300 bytes, offset 1024 and length 512
            // throws because 1536 exceeds 1300, while length 276 is accepted.
            byte[] block = new byte[length];
            // The stream is shared, so each read seeks first and does not depend on where an
            // earlier read left it.
            _ = _data.Seek(offset, SeekOrigin.Begin);
            // ReadExactlyAsync reads until the block is full, also from a stream that gives fewer
            // bytes a read.
            await _data.ReadExactlyAsync(block, 0, length, cancellationToken).ConfigureAwait(false);

            // Every call moves the one shared stream position, so calls must not overlap.
            return block;
        }
    }
}
