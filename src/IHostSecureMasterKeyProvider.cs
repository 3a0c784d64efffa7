namespace Ixdalin.Net.Amc.Communications
{
using System.Net;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// This interface defines a method that is used to provide the Master Key used to generate the HSC DKey and encrypt the session secret
/// </summary>
public interface IHostSecureMasterKeyProvider
{
    /// <summary>
    /// Gets the HSC Master Key for a device.
    /// </summary>
    /// <param name="endPoint">Device to retrieve HSC Master Key for.</param>
    /// <param name="cancellationToken">The token to observe.</param>
    /// <returns>Host Secure Master key as raw bytes or <c>null</c> if the key is not available.</returns>
    Task<byte[]> GetMasterKeyAsync(EndPoint endPoint, CancellationToken cancellationToken = default);
}
}
