namespace Ixdalin.Net.Amc.Communications
{
/// <summary>
/// This interface defines methods that derive keys from a device communication salt.
/// </summary>
internal interface IKeyHandlingAdapter
{
    /// <summary>
    /// Gets the pre-shared key derived from the fixed key.
    /// </summary>
    /// <param name="dcs">The device communication salt.</param>
    /// <returns>The pre-shared key as raw bytes.</returns>
    byte[] GetPskByFixedKey(DeviceCommunicationSalt dcs);

    /// <summary>
    /// Gets the device communication key derived from the master key.
    /// </summary>
    /// <param name="masterKey">The master key.</param>
    /// <param name="dcs">The device communication salt.</param>
    /// <returns>The device communication key as raw bytes.</returns>
    byte[] GetDck(byte[] masterKey, DeviceCommunicationSalt dcs);
}
}
