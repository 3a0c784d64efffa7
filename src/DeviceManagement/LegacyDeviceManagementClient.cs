namespace Ixdalin.Net.Amc.Communications.DeviceManagement;

/// <summary>
/// This class represents a generic device management client.
/// </summary>
internal sealed class LegacyDeviceManagementClient : IDeviceManagementClient
{
    #region Methods

    /// <inheritdoc/>
    public Task<bool> IsSmartSecSupportedAsync(CancellationToken cancellationToken = default)
    {
        // Always reports no support without contacting the device.
        return Task.FromResult(false);
    }

    #endregion
}
