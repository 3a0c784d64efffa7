/*
 * The device side of the library: the services of one device, on one UDP socket, once
 * InitializeAsync has run.
 */
using Ixdalin.Net.Amc.Communications.AccessManagement;
using Ixdalin.Net.Amc.Communications.Discovery;
using Ixdalin.Net.Amc.Communications.KeyManagement.Services;
using Ixdalin.Net.Amc.Communications.NetworkConfiguration.Services;

namespace Ixdalin.Net.Amc.Communications;

public interface IDeviceCommunicationStack : IDisposable
{
    IAccessControlManagementService AccessControlManagementService { get; }

    ITransparentClassicAccessService TransparentClassicAccessService { get; }

    IDiscoveryService DiscoveryService { get; }

    IKeyManagementService KeyManagementService { get; }

    INetworkConfigurationService NetworkConfigurationService { get; }

    Task InitializeAsync(CancellationToken cancellationToken);
}
