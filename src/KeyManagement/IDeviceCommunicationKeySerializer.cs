namespace Ixdalin.Net.Amc.Communications.KeyManagement;

/// <summary>
/// This interface represents the device generated communication key serializer.
/// </summary>
internal interface IDeviceCommunicationKeySerializer
{
    /// <summary>
    /// Serializes a <see cref="DeviceCommunicationKey"/> instance.
    /// </summary>
    /// <param name="dck">The instance to serialize.</param>
    /// <returns>The serialized byte array.</returns>
    public byte[] Serialize(DeviceCommunicationKey dck);
}
