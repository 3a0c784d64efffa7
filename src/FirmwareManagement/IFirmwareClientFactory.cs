namespace Ixdalin.Net.Amc.Communications.FirmwareManagement
{
using System.Net;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// This interface defines methods that provide firmware client.
/// </summary>
public interface IFirmwareClientFactory
{
    /// <summary>
    /// Creates a <see cref="IFirmwareClient"/> instance.
    /// </summary>
    /// <param name="endpoint">The <see cref="EndPoint"/> of the target.</param>
    /// <param name="cancellationToken">The token to observe.</param>
    /// <returns>An instance of <see cref="IClientSession{IFirmwareClient}"/>.</returns>
    Task<IClientSession<IFirmwareClient>> CreateClientSessionAsync(
        EndPoint endpoint,
        CancellationToken cancellationToken = default);
}
}
