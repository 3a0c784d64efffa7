namespace Ixdalin.Net.Amc.Communications.Layers.Discovery
{
using System.Collections.Generic;

/// <summary>
/// This interface defines methods to get all network interfaces with subnet and unicast IP.
/// </summary>
internal interface ISubnetGetter
    {
        /// <summary>
        /// Gets all network interfaces with subnet and unicast IP.
        /// </summary>
        /// <returns>An instance of <see cref="IEnumerable{SubNetwork}"/>.</returns>
        /// <remarks>Cannot return null.</remarks>
        IEnumerable<SubNetwork> GetAllSubNetworks();
    }
}
