using System;

namespace Ixdalin.Net.Amc.Communications.ServiceInventory
{
    /// <summary>
    /// The Encryption level (or service layer) as defined in the service inventory
    /// </summary>
    /// <remarks>
    /// Needed for initial kex and as argument for CreateClientSessionAsync to request an encrypted session
    /// </remarks>
    internal enum ServiceLayer : Byte
    {
        Normal = 0x00,
        /// <summary>
        /// The byte values match the service inventory encoding, so they must not be renumbered.
        /// </summary>
        Secure = 0x01
    }
}
