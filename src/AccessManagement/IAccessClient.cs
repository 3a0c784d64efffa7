namespace Ixdalin.Net.Amc.Communications.AccessManagement
{
/// <summary>
/// This interface defines a client that sends and receives access packets.
/// </summary>
internal interface IAccessClient : IPacketSender<IAccessPacket>, IPacketReceiver<IAccessPacket>
    {
        /// <summary>
        /// Gets the creator of the packets used by this client.
        /// </summary>
        IAccessPacketCreator AccessPacketCreator { get; }
    }
}
