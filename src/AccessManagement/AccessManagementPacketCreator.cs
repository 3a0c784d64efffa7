/*
 * Creates AccessManagementPacket instances from a type string and optional data, rejecting a null
 * or empty type.
 */
using System;

namespace Ixdalin.Net.Amc.Communications.AccessManagement
{
    
    internal sealed class AccessManagementPacketCreator : IAccessPacketCreator
    {
        public IAccessPacket CreatePacket(string packetType, string data = null)
        {
            if (string.IsNullOrEmpty(packetType))
            {
                throw new ArgumentNullException(nameof (packetType));
            }

            // Null data selects the one-argument constructor; any other value, including an empty
            // string, is passed through.
            if (data != null)
            {
                return new AccessManagementPacket(packetType, data);
            }

            return new AccessManagementPacket(packetType);
        }
    }
}
