/*
 * Declares asynchronous queries for supported services: either the full list of service
 * identifiers, or a yes/no check for one identifier.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.Net.Amc.Communications.ServiceInventory
{
    internal interface IServiceInventoryClient
    {
        Task<IReadOnlyCollection<ServiceIdentifier>> GetAllSupportedServicesAsync(CancellationToken cancellationToken);
        Task<bool> IsServiceSupportedAsync(ServiceIdentifier serviceIdentifier, CancellationToken cancellationToken);
    }
}
