using System.Diagnostics.CodeAnalysis;

namespace Ixdalin.Net.Amc.Communications.Legacy;

/// <summary>
/// Blowfish-based block cipher used by the legacy protocol.
/// </summary>
[ExcludeFromCodeCoverage]
internal sealed class Blowfish
{
    /// <summary>
    /// The size of a cipher block in bytes.
    /// </summary>
    public const int BlockSize = 8;

    /// <summary>
    /// The number of rounds.
    /// </summary>
    private const int N = 16;

    /// <summary>
    /// Default binary Blowfish initialization values.
    /// </summary>
    private static readonly uint[] _origP = { 0x243f6a88, 0x85a308d3, 0x13198a2e, 0x03707344, 0xa4093822, 0x299f31d0, 0x082efa98, 0xec4e6c89, 0x452821e6, 0x38d01377, 0xbe5466cf, 0x34e90c6c, 0xc0ac29b7, 0xc97c50dd, 0x3f84d5b5, 0xb5470917, 0x9216d5d9, 0x8979fb1b };

    /// <summary>
    /// The encryption context.
    /// </summary>
    private readonly EncryptionContext _context = new ();

    /// <summary>
    /// A block used for outputting the last eight bytes if input buffer is not a multiple of eight.
    /// </summary>
    private readonly byte[] _block = new byte[BlockSize];

    /// <summary>
    /// Initializes a new instance of the <see cref="Blowfish"/> class.
    /// </summary>
    /// <param name="key">The key.</param>
    public Blowfish(byte[] key)
    {
        if (key == null)
        {
            throw new ArgumentNullException(nameof(key));
        }

        InitContext(this._context, key);
    }

    /// <summary>
    /// Initializes the Blowfish encryption context with the specified key.
    /// </summary>
    /// <param name="context">The encryption context.</param>
    /// <param name="key">The key.</param>
    private static void InitContext(EncryptionContext context, byte[] key)
    {
        // The last part is processed with zero padding.
        int i;

        /* transfer default P to context P */
        var j = 0;
        for (i = 0; i < 18; ++i)
        {
            uint data = 0;
            for (var k = 0; k < 4; ++k)
            {
                data = (data << 8) | key[j];
                ++j;
                if (j >= key.Length)
                {
                    j = 0;
                }
            }

            context.P[i] = _origP[i] ^ data;
        }

        context.S0[0] = context.P[1] ^ context.P[2];
        context.S1[0] = context.P[3] + context.P[4];
        context.S2[0] = context.P[5] ^ context.P[6];
        context.S3[0] = context.P[7] + context.P[8];

        for (i = 1; i < 256; ++i)
        {
            context.S0[i] = context.P[10] + context.S1[i - 1];
            context.S1[i] = context.P[11] ^ context.S2[i - 1];
            context.S2[i] = context.P[12] + context.S3[i - 1];
            context.S3[i] = context.P[13] ^ context.S0[i - 1];
        }
    }

    /// <summary>
    /// Computes the round function for the specified value.
    /// </summary>
    /// <param name="x">The value to transform.</param>
    /// <returns>The round function result.</returns>
    private uint Coding(uint x)
    {
        var a = (byte)(x & 0x000000FFU);
        var b = (byte)((x & 0x0000FF00U) >> 8);
        var c = (byte)((x & 0x00FF0000U) >> 16);
        var d = (byte)((x & 0xFF000000U) >> 24);

        return (((this._context.S0[d] + this._context.S1[c]) ^ this._context.S2[b]) + this._context.S3[a]);
    }

    /// <summary>
    /// Splits 8-bytes block into two 32-bits values.
    /// </summary>
    /// <param name="block">The block to be split.</param>
    /// <param name="offset">An offset in the block to be split to start from.</param>
    /// <param name="l">The left side 32-bit value.</param>
    /// <param name="r">The right side 32-bit value.</param>
    private static void SplitBlock(byte[] block, int offset, out uint l, out uint r)
    {
        l = (uint)(block[offset] + (block[offset + 1] << 8) + (block[offset + 2] << 16) + (block[offset + 3] << 24));
        r = (uint)(block[offset + 4] + (block[offset + 5] << 8) + (block[offset + 6] << 16) + (block[offset + 7] << 24));
    }

    /// <summary>
    /// Combines the two 32-bits values into one 8-bytes block.
    /// </summary>
    /// <param name="block">The block where the result will be put in.</param>
    /// <param name="offset">An offset in the destination block to copy the result to.</param>
    /// <param name="l">The left side value.</param>
    /// <param name="r">The right side value.</param>
    private static void CombineBlock(byte[] block, int offset, uint l, uint r)
    {
        block[offset] = (byte)(l & 0x000000FF);
        block[offset + 1] = (byte)((l & 0x0000FF00) >> 8);
        block[offset + 2] = (byte)((l & 0x00FF0000) >> 16);
        block[offset + 3] = (byte)((l & 0xFF000000) >> 24);
        block[offset + 4] = (byte)(r & 0x000000FF);
        block[offset + 5] = (byte)((r & 0x0000FF00) >> 8);
        block[offset + 6] = (byte)((r & 0x00FF0000) >> 16);
        block[offset + 7] = (byte)((r & 0xFF000000) >> 24);
    }

    /// <summary>
    /// Encrypts the specified data.
    /// </summary>
    /// <param name="inputBuffer">The buffer to encrypt.</param>
    /// <param name="inputOffset">An offset in the buffer to encrypt from.</param>
    /// <param name="inputCount">Number of bytes to encrypt.</param>
    /// <param name="outputBuffer">The buffer to store encrypted data in.</param>
    /// <param name="outputOffset">An offset in the buffer to copy the encrypted data to.</param>
    public void Encrypt(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
    {
        // Make sure the arguments are valid.
        if (inputBuffer == null)
        {
            throw new ArgumentNullException(nameof(inputBuffer));
        }

        if (inputOffset < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(inputOffset));
        }

        if (inputBuffer.Length - inputCount < inputOffset)
        {
            throw new ArgumentOutOfRangeException(nameof(inputOffset));
        }

        if (inputCount <= 0 || inputCount > inputBuffer.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(inputCount));
        }

        if (outputBuffer == null)
        {
            throw new ArgumentNullException(nameof(outputBuffer));
        }

        if (outputOffset < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(outputOffset));
        }

        var blocks = inputCount / BlockSize;
        var remainder = inputCount % BlockSize;
        var outputCount = ((inputCount + BlockSize - 1) / BlockSize) * BlockSize;

        if (outputBuffer.Length - outputOffset < outputCount)
        {
            throw new ArgumentOutOfRangeException(nameof(inputCount));
        }

        for (var i = 0; i < blocks; ++i)
        {
            SplitBlock(inputBuffer, inputOffset, out uint xl, out uint xr);
            this.EncryptBlock(ref xl, ref xr);
            CombineBlock(outputBuffer, outputOffset, xl, xr);
            inputOffset += BlockSize;
            outputOffset += BlockSize;
        }

        if (remainder > 0)
        {
            var j = 0;
            while (j < remainder)
            {
                this._block[j] = inputBuffer[inputOffset + j];
                j++;
            }

            while (j < BlockSize)
            {
                this._block[j] = 0;
                j++;
            }

            SplitBlock(this._block, 0, out uint xl, out uint xr);
            this.EncryptBlock(ref xl, ref xr);
            CombineBlock(outputBuffer, outputOffset, xl, xr);
        }
    }

    /// <summary>
    /// Encrypts the specified data.
    /// </summary>
    /// <param name="inputBuffer">The buffer to encrypt.</param>
    /// <param name="inputOffset">An offset in the buffer to encrypt from.</param>
    /// <param name="inputCount">Number of bytes to encrypt.</param>
    /// <returns>The bytes encrypted.</returns>
    public byte[] EncryptFinal(byte[] inputBuffer, int inputOffset, int inputCount)
    {
        if (inputCount > 2147483640)
        {
            throw new ArgumentOutOfRangeException(nameof(inputCount));
        }

        var buffer = new byte[((inputCount + BlockSize - 1) / BlockSize) * BlockSize];
        this.Encrypt(inputBuffer, inputOffset, inputCount, buffer, 0);

        return buffer;
    }

    /// <summary>
    /// Decrypts the specified data.
    /// </summary>
    /// <param name="inputBuffer">The buffer to decrypt.</param>
    /// <param name="inputOffset">An offset in the buffer to decrypt from.</param>
    /// <param name="inputCount">Number of bytes to decrypt.</param>
    /// <param name="outputBuffer">The buffer to store decrypted data in.</param>
    /// <param name="outputOffset">An offset in the buffer to copy the decrypted data to.</param>
    public void Decrypt(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
    {
        // Make sure the arguments are valid.
        if (inputBuffer == null)
        {
            throw new ArgumentNullException(nameof(inputBuffer));
        }

        if (inputOffset < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(inputOffset));
        }

        if (inputBuffer.Length - inputCount < inputOffset)
        {
            throw new ArgumentOutOfRangeException(nameof(inputOffset));
        }

        if (inputCount <= 0 || inputCount > inputBuffer.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(inputCount));
        }

        if (outputBuffer == null)
        {
            throw new ArgumentNullException(nameof(outputBuffer));
        }

        if (outputOffset < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(outputOffset));
        }

        var blocks = inputCount / BlockSize;
        var remainder = inputCount % BlockSize;
        var outputCount = ((inputCount + BlockSize - 1) / BlockSize) * BlockSize;

        if (outputBuffer.Length - outputOffset < outputCount)
        {
            throw new ArgumentOutOfRangeException(nameof(inputCount));
        }

        if (remainder != 0)
        {
            throw new ArgumentException("Input size not a multiple of a block size.", nameof(inputCount));
        }

        for (var i = 0; i < blocks; ++i)
        {
            SplitBlock(inputBuffer, inputOffset, out uint xl, out uint xr);
            this.DecryptBlock(ref xl, ref xr);
            CombineBlock(outputBuffer, outputOffset, xl, xr);
            inputOffset += BlockSize;
            outputOffset += BlockSize;
        }
    }

    /// <summary>
    /// Decrypts the specified data.
    /// </summary>
    /// <param name="inputBuffer">The buffer to decrypt.</param>
    /// <param name="inputOffset">An offset in the buffer to decrypt from.</param>
    /// <param name="inputCount">Number of bytes to decrypt.</param>
    /// <returns>The bytes decrypted.</returns>
    public byte[] DecryptFinal(byte[] inputBuffer, int inputOffset, int inputCount)
    {
        if (inputCount > 2147483640)
        {
            throw new ArgumentOutOfRangeException(nameof(inputCount));
        }

        var buffer = new byte[((inputCount + BlockSize - 1) / BlockSize) * BlockSize];
        this.Decrypt(inputBuffer, inputOffset, inputCount, buffer, 0);

        return buffer;
    }

    /// <summary>
    /// Encrypts the 8-bytes values.
    /// </summary>
    /// <param name="xl">The left side 32-bit value.</param>
    /// <param name="xr">The right side 32-bit value.</param>
    private void EncryptBlock(ref uint xl, ref uint xr)
    {
        for (var i = 0; i < N; ++i)
        {
            var op = xl ^ this._context.P[i];
            xl = xr ^ this.Coding(op);
            xr = op;
        }

        var tmp = xl ^ this._context.P[N];
        xl = xr ^ this._context.P[N + 1];
        xr = tmp;
    }

    /// <summary>
    /// Decrypts the 8-bytes values.
    /// </summary>
    /// <param name="xl">The left side 32-bit value.</param>
    /// <param name="xr">The right side 32-bit value.</param>
    private void DecryptBlock(ref uint xl, ref uint xr)
    {
        for (var i = N + 1; i > 1; --i)
        {
            var op = xl ^ this._context.P[i];
            xl = xr ^ this.Coding(op);
            xr = op;
        }

        var tmp = xl ^ this._context.P[1];
        xl = xr ^ this._context.P[0];
        xr = tmp;
    }

    /// <summary>
    /// The encryption context.
    /// </summary>
    private class EncryptionContext
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EncryptionContext"/> class.
        /// </summary>
        public EncryptionContext()
        {
            this.P = new uint[18];
            this.S0 = new uint[256];
            this.S1 = new uint[256];
            this.S2 = new uint[256];
            this.S3 = new uint[256];
        }

        /// <summary>
        /// Gets or sets the P context.
        /// </summary>
        public uint[] P { get; set; }

        /// <summary>
        /// Gets or sets the S0 context.
        /// </summary>
        public uint[] S0 { get; set; }

        /// <summary>
        /// Gets or sets the S1 context.
        /// </summary>
        public uint[] S1 { get; set; }

        /// <summary>
        /// Gets or sets the S2 context.
        /// </summary>
        public uint[] S2 { get; set; }

        /// <summary>
        /// Gets or sets the S3 context.
        /// </summary>
        public uint[] S3 { get; set; }
    }
}
