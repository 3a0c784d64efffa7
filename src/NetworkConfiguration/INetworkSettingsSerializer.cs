/*
 * Converts network settings to a byte buffer and back again.
 */
namespace Ixdalin.Net.Amc.Communications.NetworkConfiguration
{
    internal interface INetworkSettingsSerializer
    {
        byte[] Serialize(NetworkSettings settings);

        NetworkSettings Deserialize(byte[] buffer);
    }
}
