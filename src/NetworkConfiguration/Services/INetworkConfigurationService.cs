/*
 * The device's network configuration service (16) on the secure channel: the settings a host sent.
 */
namespace Ixdalin.Net.Amc.Communications.NetworkConfiguration.Services;

public interface INetworkConfigurationService : IDisposable
{
    IObservable<NetworkSettings> WhenNetworkConfigurationChanged { get; }
}
