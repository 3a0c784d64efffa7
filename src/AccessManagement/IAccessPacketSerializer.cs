namespace Ixdalin.Net.Amc.Communications.AccessManagement
{
/// <summary>
/// This interface defines methods that are needed to serialize/deserialize the packet that is used by access client.
/// </summary>
internal interface IAccessPacketSerializer
    {
        /// <summary>
        /// Serializes packet.
        /// </summary>
        /// <param name="accessPacket">The packet to be serialized.</param>
        /// <returns>Serialized packet as byte array.</returns>
        byte[] Serialize(IAccessPacket accessPacket);

        /// <summary>
        /// Deserializes packet.
        /// </summary>
        /// <param name="buffer">Data of package as byte array.</param>
        /// <param name="offset">Position in data.</param>
        /// <param name="size">Length of data.</param>
        /// <returns>Received packet.</returns>
        IAccessPacket Deserialize(byte[] buffer, int offset, int size);
    }
}
