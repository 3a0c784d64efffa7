namespace Ixdalin.Net.Amc.Communications.KeyManagement;

/// <summary>
/// This class represents a device generated communication key.
/// </summary>
internal class DeviceCommunicationKey
{
    /// <summary>
    /// Keys of any other length are rejected at construction, so KeyBytes always yields exactly 16
    /// bytes.
    /// </summary>
    private const int _keyLength = 16;

    private readonly byte[] _key;

    #region Constructor

    /// <summary>
    /// Initializes a new instance of the <see cref="DeviceCommunicationKey"/> class.
    /// </summary>
    /// <param name="key">The 16 byte key.</param>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="key"/> is null.</exception>
    /// <exception cref="ArgumentException">Thrown when <paramref name="key"/> length is not 16.</exception>
    public DeviceCommunicationKey(byte[] key)
    {
        if (key == null)
        {
            throw new ArgumentNullException(nameof(key));
        }

        if (key.Length != _keyLength)
        {
            throw new ArgumentException("Unexpected key length.", nameof(key));
        }

        // The caller's array is kept, not copied; changing it afterwards changes this key.
        _key = key;
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets a copy of the key bytes.
    /// </summary>
    /// <value>The 16 byte key.</value>
    public byte[] KeyBytes => (byte[])_key.Clone();

    #endregion
}
