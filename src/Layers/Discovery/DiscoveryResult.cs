using System;
using System.Net;

namespace Ixdalin.Net.Amc.Communications.Layers.Discovery
{
    /// <summary>
    /// Represents a result from discovery.
    /// </summary>
    internal class DiscoveryResult
    {
        /// <summary>
        /// Gets the address the discovery packet has been received from.
        /// </summary>
        /// <value>The source address.</value>
        public IPEndPoint SourceAddress { get; }

        /// <summary>
        /// Gets the discovery packet being received from <see cref="SourceAddress"/>.
        /// </summary>
        /// <value>The discovery packet.</value>
        public DiscoveryPacket DiscoveryPacket { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DiscoveryResult"/> class.
        /// </summary>
        /// <param name="sourceAddress">The source address the packet has been received from.</param>
        /// <param name="discoveryPacket">The discovery packet being received from <paramref name="sourceAddress"/> .</param>
        /// <exception cref="ArgumentNullException">sourceAddress
        /// or
        /// discoveryPacket</exception>
        public DiscoveryResult(IPEndPoint sourceAddress, DiscoveryPacket discoveryPacket)
        {
            SourceAddress = sourceAddress ?? throw new ArgumentNullException(nameof(sourceAddress));
            DiscoveryPacket = discoveryPacket ?? throw new ArgumentNullException(nameof(discoveryPacket));
        }
    }
}
