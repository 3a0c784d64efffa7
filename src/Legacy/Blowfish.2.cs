#region

using System;
using System.Diagnostics.CodeAnalysis;
using JetBrains.Annotations;

#endregion

namespace Ixdalin.Net.Amc.Communications.Legacy
{
    /// <summary>
    /// Bouncycastle porting code
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal sealed class Blowfish
    {
        public const int BlockSize = 8;
        private const int N = 16;

        [NotNull]
        private readonly EncryptionContext _context = new EncryptionContext();

        [NotNull]
        private readonly byte[] _block = new byte[BlockSize];

        [NotNull]
        [ItemNotNull]
        private static readonly uint[] _origP =
        {
            0x243F6A88,
            0x85A308D3,
            0x13198A2E,
            0x03707344,
            0xA4093822,
            0x299F31D0,
            0x082EFA98,
            0xEC4E6C89,
            0x452821E6,
            0x38D01377,
            0xBE5466CF,
            0x34E90C6C,
            0xC0AC29B7,
            0xC97C50DD,
            0x3F84D5B5,
            0xB5470917,
            0x9216D5D9,
            0x8979FB1B
        };

        public Blowfish([NotNull] byte[] key)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            InitContext(_context, key);
        }

        // The key is reused for encryption and decryption.
        private static void InitContext([NotNull] EncryptionContext context, [NotNull] byte[] key)
        {
            var keyIndex = 0;
            for (var i = 0; i < 18; ++i)
            {
                var data = 0u;
                for (var j = 0; j < 4; ++j)
                {
                    data = (data << 8) | key[keyIndex];
                    ++keyIndex;
                    if (keyIndex >= key.Length)
                        keyIndex = 0;
                }
                context.P[i] = _origP[i] ^ data;
            }

            context.S0[0] = context.P[1] ^ context.P[2];
            context.S1[0] = context.P[3] + context.P[4];
            context.S2[0] = context.P[5] ^ context.P[6];
            context.S3[0] = context.P[7] + context.P[8];
            for (var i = 1; i < 256; i += 1)
            {
                context.S0[i] = context.P[10] + context.S1[i - 1];
                context.S1[i] = context.P[11] ^ context.S2[i - 1];
                context.S2[i] = context.P[12] + context.S3[i - 1];
                context.S3[i] = context.P[13] ^ context.S0[i - 1];
            }
        }

        private uint Coding(uint x)
        {
            var a = (byte) (x & 0xFF);
            var b = (byte) ((x & 0xFF00) >> 8);
            var c = (byte) ((x & 0xFF0000) >> 16);
            var d = (byte) ((x & 0xFF000000) >> 24);

            var y = (_context.S0[d] + _context.S1[c] ^ _context.S2[b]) + _context.S3[a];

            return y;
        }

        // Little Endian  --  Little Endian...
        private static void SplitBlock([NotNull] byte[] block, int offset, out uint a, out uint b)
        {
            a = (uint) (block[offset + 0] | (block[offset + 1] << 8) | (block[offset + 2] << 16) | (block[offset + 3] << 24));
            b = (uint) (block[offset + 4] | (block[offset + 5] << 8) | (block[offset + 6] << 16) | (block[offset + 7] << 24));
        }

        // Little Endian  --  Little Endian...
        private static void CombineBlock(byte[] block, int offset, uint a, uint b)
        {
            block[offset++] = (byte) (a & 0xFF);
            block[offset++] = (byte) ((a & 0xFF00) >> 8);
            block[offset++] = (byte) ((a & 0xFF0000) >> 16);
            block[offset++] = (byte) ((a & 0xFF000000) >> 24);

            block[offset++] = (byte) (b & 0xFF);
            block[offset++] = (byte) ((b & 0xFF00) >> 8);
            block[offset++] = (byte) ((b & 0xFF0000) >> 16);
            block[offset] = (byte) ((b & 0xFF000000) >> 24);
        }

        // Encrypt complete size in blocks
        public void Encrypt(
            byte[] inputBuffer,
            int inputOffset,
            int inputCount,
            byte[] outputBuffer,
            int outputOffset)
        {
            // Check input parameters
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

            var nBlocks = inputCount / BlockSize;
            var nLeftBytes = inputCount % BlockSize;
            var neededSize = ((inputCount + BlockSize - 1) / BlockSize) * BlockSize;
            if (outputBuffer.Length - outputOffset < neededSize)
            {
                throw new ArgumentOutOfRangeException(nameof(inputCount));
            }

            // Encrypt source data
            for (var index = 0; index < nBlocks; ++index)
            {
                SplitBlock(inputBuffer, inputOffset, out var xl, out var xr);

                EncryptBlock(ref xl, ref xr);
                CombineBlock(outputBuffer, outputOffset, xl, xr);

                inputOffset += BlockSize;
                outputOffset += BlockSize;
            }

            // The last part is processed with zero padding.
            if (nLeftBytes > 0)
            {
                int i;
                for (i = 0; i < nLeftBytes; ++i)
                {
                    _block[i] = inputBuffer[inputOffset + i];
                }

                for (; i < BlockSize; ++i)
                {
                    _block[i] = 0;
                }

                SplitBlock(_block, 0, out var xl, out var xr);

                EncryptBlock(ref xl, ref xr);
                CombineBlock(outputBuffer, outputOffset, xl, xr);
            }
        }

        // Used when complete length does not matter
        public byte[] EncryptFinal(
            byte[] inputBuffer,
            int inputOffset,
            int inputCount)
        {
            if (inputCount > int.MaxValue - (BlockSize - 1))
            {
                throw new ArgumentOutOfRangeException(nameof(inputCount));
            }

            var neededSize = ((inputCount + BlockSize - 1) / BlockSize) * BlockSize;
            var outputBuffer = new byte[neededSize];
            Encrypt(inputBuffer, inputOffset, inputCount, outputBuffer, 0);

            return outputBuffer;
        }

        // Decrypt complete size in blocks
        public void Decrypt(
            byte[] inputBuffer,
            int inputOffset,
            int inputCount,
            byte[] outputBuffer,
            int outputOffset)
        {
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

            var nBlocks = inputCount / BlockSize;
            var nLeft = inputCount % BlockSize;
            var neededSize = ((inputCount + BlockSize - 1) / BlockSize) * BlockSize;
            if (outputBuffer.Length - outputOffset < neededSize)
            {
                throw new ArgumentOutOfRangeException(nameof(inputCount));
            }

            if (nLeft != 0)
            {
                throw new ArgumentException("Input size not a multiple of a block size.", nameof(inputCount));
            }

            // Decrypt source data
            for (var index = 0; index < nBlocks; ++index)
            {
                SplitBlock(inputBuffer, inputOffset, out var xl, out var xr);

                DecryptBlock(ref xl, ref xr);
                CombineBlock(outputBuffer, outputOffset, xl, xr);

                inputOffset += BlockSize;
                outputOffset += BlockSize;
            }
        }

        // Used when complete length does not matter
        public byte[] DecryptFinal(
            byte[] inputBuffer,
            int inputOffset,
            int inputCount)
        {
            if (inputCount > int.MaxValue - (BlockSize - 1))
            {
                throw new ArgumentOutOfRangeException(nameof(inputCount));
            }

            var neededSize = ((inputCount + BlockSize - 1) / BlockSize) * BlockSize;
            var outputBuffer = new byte[neededSize];

            Decrypt(inputBuffer, inputOffset, inputCount, outputBuffer, 0);

            return outputBuffer;
        }

        private void EncryptBlock(ref uint xl, ref uint xr)
        {
            for (var index = 0; index < N; ++index)
            {
                var buffer = xl ^ _context.P[index];
                xl = xr ^ Coding(buffer);
                xr = buffer;
            }

            var temp = xl ^ _context.P[N];
            xl = xr ^ _context.P[N + 1];
            xr = temp;
        }

        private void DecryptBlock(ref uint xl, ref uint xr)
        {
            for (var index = N + 1; index > 1; --index)
            {
                var buffer = xl ^ _context.P[index];
                xl = xr ^ Coding(buffer);
                xr = buffer;
            }

            var temp = xl ^ _context.P[1];
            xl = xr ^ _context.P[0];
            xr = temp;
        }

        private class EncryptionContext
        {
            public EncryptionContext()
            {
                P = new uint[18];
                S0 = new uint[256];
                S1 = new uint[256];
                S2 = new uint[256];
                S3 = new uint[256];
            }

            public uint[] P { get; set; }

            public uint[] S0 { get; set; }

            public uint[] S1 { get; set; }

            public uint[] S2 { get; set; }

            public uint[] S3 { get; set; }
        }
    }
}
