/*
 * Creates SDEB packets addressed to fixed group 0 and device 1 with default options; SdebPacket
 * itself enforces the two-character type.
 */
namespace Ixdalin.Net.Amc.Communications.AccessManagement
{
using System;

/// <summary>
/// This SDEB packet creator is used to create IAccessPackage.
/// </summary>
internal sealed class SdebPacketCreator : IAccessPacketCreator
{
    private const byte _defaultGid = 0;
    private const byte _defaultDid = 1;

    /// <inheritdoc/>
    public IAccessPacket CreatePacket(string packetType, string data = null)
    {
        if (string.IsNullOrEmpty(packetType))
        {
            throw new ArgumentNullException(nameof(packetType));
        }

        // Null data maps to the empty-data constructor, so callers can omit it.
        return data != null ? new SdebPacket(_defaultGid, _defaultDid, packetType, data) : new SdebPacket(_defaultGid, _defaultDid, packetType);
    }
}
}
