namespace Ixdalin.Net.Amc.Communications.DeviceManagement
{
using System.Net;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// This interface defines methods that provide device management client.
/// </summary>
public interface IDeviceManagementClientFactory
{
    /// <summary>
    /// Creates a client session.
    /// </summary>
    /// <param name="endPoint">The EndPoint to connect.</param>
    /// <param name="cancellationToken">The token to observe.</param>
    /// <returns>A client session.</returns>
    Task<IClientSession<IDeviceManagementClient>> CreateClientSessionAsync(EndPoint endPoint, CancellationToken cancellationToken = default);
}
}
