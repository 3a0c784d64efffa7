namespace Ixdalin.Net.Amc.Communications.KeyManagement
{
/// <summary>
/// Device Key type.
/// </summary>
public enum DeviceKeyType
{
    /// <summary>
    /// Network Config Only.
    /// </summary>
    NetworkConfigOnly = 0,

    /// <summary>
    /// Provision Key.
    /// </summary>
    ProvisionKey = 1,

    /// <summary>
    /// Custom Key.
    /// </summary>
    CustomKey = 2,
}
}
