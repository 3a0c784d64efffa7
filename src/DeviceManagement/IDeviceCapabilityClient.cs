namespace Ixdalin.Net.Amc.Communications.DeviceManagement
{
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The client for accessing device infromation related with the capabilities, e.g. is SmartSec supported.
/// </summary>
public interface IDeviceCapabilityClient
{
    /// <summary>
    /// Checks whether SmartSec is supported.
    /// </summary>
    /// <param name="cancellationToken">The token to observe.</param>
    /// <returns><see langword="true"/> if the SmartSec is supported, <see langword="false"/> otherwise.</returns>
    Task<bool> IsSmartSecSupportedAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks whether Host Secure Communication session is active.
    /// </summary>
    /// <param name="cancellationToken">The token to observe.</param>
    /// <returns><see langword="true"/> if the Host Secure Communication session is active, <see langword="false"/> otherwise.</returns>
    Task<bool> IsHscSessionActiveAsync(CancellationToken cancellationToken = default);
}
}
