namespace Ixdalin.Net.Amc.Communications
{
using System.Net;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// This interface defines a method that is used to provide the device communication key.
/// </summary>
public interface IDeviceCommunicationKeyProvider
    {
        /// <summary>
        /// Get the Provision Key.
        /// </summary>
        /// <param name="endPoint">Device to retrieve Provision Key for.</param>
        /// <param name="cancellationToken">The CancellationToken to observe.</param>
        /// <returns>Provision key as raw bytes and a boolean indicating that Provision Key is still needed.
        /// Note that Provision Key is null if function returns <c>true</c>.</returns>
        Task<(byte[] ProvisionKey, bool IsStillNeeded)> GetProvisionKeyAsync(EndPoint endPoint, CancellationToken cancellationToken = default);

        /// <summary>
        /// Get the Custom Key.
        /// </summary>
        /// <param name="endPoint">Device to retrieve Custom Key for.</param>
        /// <param name="cancellationToken">The CancellationToken to observe.</param>
        /// <returns>Custom key as raw bytes or <c>null</c> if no Custom Key exists.</returns>
        Task<(byte[] CustomKey, byte[] CustomCaptcha)> GetCustomKeyAsync(EndPoint endPoint, CancellationToken cancellationToken = default);
    }
}
