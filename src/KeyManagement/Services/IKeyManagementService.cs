/*
 * The device's key management service (17) on the secure channel: key changes received, replies sent.
 */
namespace Ixdalin.Net.Amc.Communications.KeyManagement.Services;

public interface IKeyManagementService
{
    IObservable<byte[]> WhenKeyChangeReceived { get; }

    Task SendAsync(byte[] buffer, CancellationToken cancellationToken = default);
}
