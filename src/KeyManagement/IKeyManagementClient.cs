namespace Ixdalin.Net.Amc.Communications.KeyManagement
{
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// This interface provides method for key management.
/// </summary>
public interface IKeyManagementClient
    {
        /// <summary>
        /// Gets used device key type.
        /// </summary>
        DeviceKeyType UsedDeviceKeyType { get; }

        /// <summary>
        /// Changes Credential for connected device.
        /// </summary>
        /// <param name="masterCredential">Credentials for device.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Task instance indicating the asynchronous operation.</returns>
        /// <exception cref="System.InvalidOperationException">There is already ongoing operation.</exception>
        Task ChangeCredentialAsync(byte[] masterCredential, CancellationToken cancellationToken = default);

        /// <summary>
        /// Clears credentials for device.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Task instance indicating the asynchronous operation.</returns>
        /// <exception cref="System.InvalidOperationException">There is already ongoing operation.</exception>
        Task ClearCredentialAsync(CancellationToken cancellationToken = default);
    }
}
