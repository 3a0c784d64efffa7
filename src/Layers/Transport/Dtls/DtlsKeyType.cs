namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Dtls
{
/// <summary>
/// Dtls key type.
/// </summary>
internal enum DtlsKeyType
{
    /// <summary>
    /// Unknown Key.
    /// </summary>
    Unknown = 0,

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
