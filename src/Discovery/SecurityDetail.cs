using System.Net;
using System.Security;

namespace Ixdalin.Net.Amc.Communications.Discovery;

/// <summary>
/// Represents the security details of an AMC.
/// </summary>
/// <remarks>
/// This object is returned by the <see cref="IDiscoveryClient"/> as part of the discovery response.
/// </remarks>
public sealed class SecurityDetail
{
    /// <summary>
    /// Gets whether the device has a custom device key.
    /// </summary>
    /// <remarks>
    /// Every AMC allows to set a custom device key. This key is used to establish a secure communication with the device. 
    /// </remarks>
    public bool HasCustomKey { get; }

    /// <summary>
    /// Gets the legacy password of the device.
    /// </summary>
    /// <remarks>
    /// In case the <see cref="HasCustomKey"/> is false, this contains the legacy password of the device.
    /// </remarks>
    public SecureString LegacyPassword { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="SecurityDetail"/> class.
    /// </summary>
    /// <param name="hasCustomKey">The custom key indicator.</param>
    /// <param name="legacyPassword">The legacy password.</param>
    public SecurityDetail(bool hasCustomKey, string legacyPassword = null)
    {
        HasCustomKey = hasCustomKey;
        LegacyPassword = string.IsNullOrEmpty(legacyPassword) ? null : new NetworkCredential(string.Empty, legacyPassword).SecurePassword;
    }
}
