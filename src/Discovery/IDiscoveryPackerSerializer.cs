/*
 * The device side of the discovery wire format: which datagrams are discovery requests, and the
 * datagram of a reply.
 */
namespace Ixdalin.Net.Amc.Communications.Discovery;

internal interface IDiscoveryPackerSerializer
{
    bool ValidateDiscoveryPacket(byte[] buffer);

    byte[] Serialize(DeviceDiscoveryPacket packet);
}
