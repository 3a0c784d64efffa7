/*
 * Creates a service inventory client from a given multiplex layer.
 */
using Ixdalin.Net.Amc.Communications.Layers.Multiplex;

namespace Ixdalin.Net.Amc.Communications.ServiceInventory
{
    internal interface IServiceInventoryClientFactory
    {
        IServiceInventoryClient Create(IMultiplexLayer multiplexLayer);
    }
}
