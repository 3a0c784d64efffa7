namespace Ixdalin.Net.Amc.Communications.Discovery
{
    using System.Net;
    using System.Security;

    /// <summary>
    /// Security details of the device.
    /// </summary>
    public sealed class SecurityDetail
    {
        /// <summary>
        /// Shows whether the device has custom recovery key or not.
        /// </summary>
        public bool HasCustomKey { get; }

        /// <summary>
        /// Gets the secure legacy password of the device.
        /// </summary>
        public SecureString LegacyPassword { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SecurityDetail" /> class.
        /// </summary>
        /// <param name="hasCustomKey">if set to <c>true</c> the device has custom recovery key.</param>
        /// <param name="legacyPassword">The legacy password of the device.</param>
        public SecurityDetail(bool hasCustomKey, string legacyPassword = null)
        {
            HasCustomKey = hasCustomKey;
            // An empty password is treated as no password, so LegacyPassword is null for both null
            // and empty input and callers must check for null before use.
            LegacyPassword = string.IsNullOrEmpty(legacyPassword)
                ? null
                : new NetworkCredential(string.Empty, legacyPassword).SecurePassword;
        }
    }
}
