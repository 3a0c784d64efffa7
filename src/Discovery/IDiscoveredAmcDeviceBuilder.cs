namespace Ixdalin.Net.Amc.Communications.Discovery
{
using System.Net;
using Ixdalin.Net.Amc.Communications.Layers.Discovery;

/// <summary>
/// The interface defines methods to build <see cref="DiscoveredAmcDevice"/>.
/// </summary>
internal interface IDiscoveredAmcDeviceBuilder
    {
        /// <summary>
        /// Builds <see cref="DiscoveredAmcDevice"/> from <see cref="DiscoveryPacket"/> and source.
        /// </summary>
        /// <param name="source"><see cref="IPEndPoint"/> of discovered AMC.</param>
        /// <param name="packet"><see cref="DiscoveryPacket"/> source.</param>
        /// <returns>An instance of <see cref="DiscoveredAmcDevice"/>.</returns>
        DiscoveredAmcDevice Build(IPEndPoint source, DiscoveryPacket packet);
    }
}
