using Ixdalin.Net.Amc.Communications.Layers.Multiplex;
using System;

namespace Ixdalin.Net.Amc.Communications.ServiceInventory
{
    /// <summary>
    /// Lets callers substitute the inventory client, as DtlsSessionManager does.
    /// </summary>
    internal sealed class ServiceInventoryClientFactory : IServiceInventoryClientFactory
    {
        public IServiceInventoryClient Create(IMultiplexLayer multiplexLayer)
        {
            if (multiplexLayer == null)
            {
                throw new ArgumentNullException(nameof(multiplexLayer));
            }

            return new ServiceInventoryClient(multiplexLayer);
        }
    }
}
