namespace Ixdalin.Net.Amc.Communications.HostSecure
{
using System;

/// <summary>
/// Defines methods to encrypt and decrypt data for host secure communication.
/// </summary>
internal interface IHostSecureCryptography : IDisposable
    {
        /// <summary>
        /// Encrypts the data based on the input buffer using the key given.
        /// </summary>
        /// <param name="inputBuffer">The buffer to use for encryption.</param>
        /// <param name="key">The key to use.</param>
        /// <param name="initializationVector">The initialization vector to use.</param>
        /// <returns>Encrypted buffer</returns>
        byte[] EncryptBytes(byte[] inputBuffer, byte[] key, byte[] initializationVector);

        /// <summary>
        /// Decrypts the input data using the given key.
        /// </summary>
        /// <param name="encryptedBuffer">The buffer to use for decryption.</param>
        /// <param name="key">The key to use.</param>
        /// <param name="initializationVector">The initialization vector to use.</param>
        /// <returns>Decrypted buffer.</returns>
        byte[] DecryptBytes(byte[] encryptedBuffer, byte[] key, byte[] initializationVector);
    }
}
