using System;
using System.Net;

namespace Ixdalin.Net.Amc.Communications.Layers.Discovery
{
    internal class DiscoveryResult
    {
        public IPEndPoint SourceAddress { get; }
        public DiscoveryPacket DiscoveryPacket { get; }

        public DiscoveryResult(IPEndPoint sourceAddress, DiscoveryPacket discoveryPacket)
        {
            this.SourceAddress = sourceAddress ?? throw new ArgumentNullException(nameof(sourceAddress));
            this.DiscoveryPacket = discoveryPacket ?? throw new ArgumentNullException(nameof(discoveryPacket));
        }
    }
}
