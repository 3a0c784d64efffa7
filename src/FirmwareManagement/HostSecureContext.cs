/*
* Shared holder for the DKey derived from the device reply and the session identifier obtained
* later.
*/
namespace Ixdalin.Net.Amc.Communications.FirmwareManagement
{
    /// <summary>
    /// Host Secure related data.
    /// </summary>
    internal sealed class HostSecureContext
    {
        /// <summary>
        /// Gets or sets the device D key.
        /// </summary>
        public byte[] DKey { get; set; } = default!;

        /// <summary>
        /// Gets or sets the session identifier.
        /// </summary>
        public byte[] SessionIdentifier { get; set; } = default!;
    }
}
