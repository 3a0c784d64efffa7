namespace Ixdalin.Net.Amc.Communications.NetworkConfiguration
{
    using System;
    using System.Net;

    /// <summary>
    /// The control panel network settings.
    /// </summary>
    public sealed class NetworkSettings
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NetworkSettings"/> class.
        /// </summary>
        /// <param name="hostname">The hostname.</param>
        /// <param name="useDhcp">true to use DHCP.</param>
        /// <param name="staticAddress">The IP address.</param>
        /// <param name="port">The port.</param>
        /// <param name="useGateway">true to enable gateway address.</param>
        /// <param name="gatewayAddress">The gateway address.</param>
        /// <param name="subnetMask">The sub-net mask address.</param>
        public NetworkSettings(
            string hostname,
            bool useDhcp,
            IPAddress staticAddress,
            int port,
            bool useGateway,
            IPAddress gatewayAddress,
            IPAddress subnetMask)
        {
            // A device without a hostname reports an empty one; only null is rejected.
            if (hostname == null)
            {
                throw new ArgumentNullException(nameof(hostname));
            }

            Hostname = hostname;
            UseDhcp = useDhcp;

            // A static address is required even when DHCP is chosen, because the serializer always
            // writes one.
            if (staticAddress == null)
            {
                throw new ArgumentNullException(nameof(staticAddress));
            }

            StaticAddress = staticAddress;

            // Port must be 0 to 65535 inclusive; zero is allowed.
            if (port < 0 || port > IPEndPoint.MaxPort)
            {
                throw new ArgumentOutOfRangeException(nameof(port));
            }

            Port = port;

            UseGateway = useGateway;

            // A gateway address is required even when UseGateway is false, as the request always
            // carries one.
            if (gatewayAddress == null)
            {
                throw new ArgumentNullException(nameof(gatewayAddress));
            }

            GatewayAddress = gatewayAddress;

            if (subnetMask == null)
            {
                throw new ArgumentNullException(nameof(subnetMask));
            }

            SubnetMask = subnetMask;
        }

        /// <summary>
        /// Gets the hostname.
        /// </summary>
        public string Hostname { get; }

        /// <summary>
        /// Gets a value indicating whether to use DHCP.
        /// </summary>
        public bool UseDhcp { get; }

        /// <summary>
        /// Gets the IP address.
        /// </summary>
        public IPAddress StaticAddress { get; }

        /// <summary>
        /// Gets a value indicating whether to use the gateway address.
        /// </summary>
        public bool UseGateway { get; }

        /// <summary>
        /// Gets the gateway address.
        /// </summary>
        public IPAddress GatewayAddress { get; }

        /// <summary>
        /// Gets the sub-net mask address.
        /// </summary>
        public IPAddress SubnetMask { get; }

        /// <summary>
        /// Gets the port.
        /// </summary>
        public int Port { get; }
    }
}
