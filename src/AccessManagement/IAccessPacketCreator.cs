namespace Ixdalin.Net.Amc.Communications.AccessManagement
{
/// <summary>
/// This interface defines how to create an access packet.
/// </summary>
internal interface IAccessPacketCreator
    {
        /// <summary>
        /// Creates packet and returns packet instance.
        /// </summary>
        /// <param name="packetType">Type of the packet to create.</param>
        /// <param name="data">Data to be written of the packet while creation. The <see langword="null"/> means empty data.</param>
        /// <returns>The <see cref="IAccessPacket"/> instance that is created.</returns>
        IAccessPacket CreatePacket(string packetType, string data = null);
    }
}
