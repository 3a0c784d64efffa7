namespace Ixdalin.Net.Amc.Communications.DeviceManagement
{
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The client for executing device management operations, e.g. device restart.
/// </summary>
public interface IDeviceManagementClient
{
    /// <summary>
    /// Executes a cold start with the target AMC. After the operation succeeds target AMC will reconnect,
    /// so the session needs to be re-created.
    /// </summary>
    /// <param name="cancellationToken">The token to observe.</param>
    /// <returns><see cref="Task"/> instance indicating the asynchronous operation.</returns>
    Task RunColdStartAsync(CancellationToken cancellationToken = default);
}
}
