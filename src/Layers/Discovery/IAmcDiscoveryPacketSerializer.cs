namespace Ixdalin.Net.Amc.Communications.Layers.Discovery
{
/// <summary>
/// Interface defines methods to serialize/deserialize <see cref="DiscoveryPacket"/>.
/// </summary>
internal interface IAmcDiscoveryPacketSerializer
    {
        /// <summary>
        /// Serialize <see cref="DiscoveryPacket"/> object into byte array.
        /// </summary>
        /// <param name="packet"><see cref="DiscoveryPacket"/> to serialize.</param>
        /// <returns>Serialized <see cref="DiscoveryPacket"/>.</returns>
        byte[] Serialize(DiscoveryPacket packet);

        /// <summary>
        /// Deserialize <see cref="DiscoveryPacket"/> object from byte array.
        /// </summary>
        /// <param name="data">Byte representation of <see cref="DiscoveryPacket"/>.</param>
        /// <param name="offset">Offset of <see cref="DiscoveryPacket"/> within <paramref name="data"/>.</param>
        /// <param name="length">Length of <see cref="DiscoveryPacket"/> within <paramref name="data"/>.</param>
        /// <returns><see cref="DiscoveryPacket"/> instance.</returns>
        DiscoveryPacket Deserialize(byte[] data, int offset, int length);
    }
}
