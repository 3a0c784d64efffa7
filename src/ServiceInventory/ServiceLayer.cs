namespace Ixdalin.Net.Amc.Communications.ServiceInventory
{
    /// <summary>
    /// Identifies the layer to which a service belongs to.
    /// </summary>
    internal enum ServiceLayer : byte
    {
        /// <summary>
        /// Stored as byte, so ServiceIdentifier's hash can cast it directly; Normal is 0, Secure 1.
        /// </summary>
        Normal,
        Secure,
    }
}
