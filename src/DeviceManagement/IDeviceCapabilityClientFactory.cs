namespace Ixdalin.Net.Amc.Communications.DeviceManagement
{
using System.Net;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// This interface defines a factory for the device capability client.
/// </summary>
public interface IDeviceCapabilityClientFactory
{
    /// <summary>
    /// Creates a client session.
    /// </summary>
    /// <param name="endPoint">The EndPoint to connect.</param>
    /// <param name="cancellationToken">The token to observe.</param>
    /// <returns>A client session.</returns>
    Task<IClientSession<IDeviceCapabilityClient>> CreateClientSessionAsync(EndPoint endPoint, CancellationToken cancellationToken = default);
}
}
