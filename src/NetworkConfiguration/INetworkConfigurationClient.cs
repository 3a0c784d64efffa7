using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.Net.Amc.Communications.NetworkConfiguration
{
    /// <summary>
    /// This class implements the client side of the NetworkConfiguration protocol. It is used to configure the IP
    /// settings of the AMC.
    /// 
    /// Attention: The AMC uses fixed network parameters to open the UDP port to be used for the Network configuration.
    /// It uses
    /// * a fixed IP-address of 169.254.1.1/32,
    /// * a fixed UdpEndpoint-Port of 1000.
    /// 
    /// The configuration client must be appropriately set in your network adapter.
    /// </summary>
    public interface INetworkConfigurationClient
    {
        /// <summary>
        /// This operation changes the network settings of the AMC, by sending a message with the changed network
        /// settings for the address and port-table. It is up to the client to adhere to the specified order of the
        /// port-table entries, defined by ascending values of interface address of the IP address.
        /// 
        /// The entry with the higher interface address has priority over the lower one. Multiple AMC could have the same
        /// IP address if they are using different UDP ports. To demultiplex these entries, the port is sorted in
        /// ascending order.
        /// 
        /// Attention! The client will send the NetworkConfigurationMessage only once on the network (for performance
        /// reasons, since UDP can be lost).
        /// 
        /// </summary>
        Task ChangeNetworkSettingsAsync(NetworkSettings settings, CancellationToken cancellationToken = default);
    }


    /// <summary>
    /// Only the session factory is public; the client itself is obtained through the returned
    /// session.
    /// </summary>
    public interface INetworkConfigurationClientFactory
    {
        /// <summary>
        /// Creates a session for configuring the network parameters of the AMC.
        /// 
        /// Attention: For the udp-client one must setup the IP-address 169.254.1.1 - otherwise the message can't be
        /// sent.
        /// </summary>
        /// <param name="endPoint">Must be a UdpEndpoint (whose port is set to 1000, which is mandatory to open the right
        /// port on the device).
        /// Be aware: If you use UdpUnicast, then all AMCs who will receive this message, will open this port.</param>
        /// <param name="cancellationToken">the cancellation token</param>
        /// <returns>ClientSession holding the NetworkConfigurationClient</returns>
        Task<IClientSession<INetworkConfigurationClient>> CreateClientSessionAsync(
            EndPoint endPoint,
            CancellationToken cancellationToken = default);
    }
}
