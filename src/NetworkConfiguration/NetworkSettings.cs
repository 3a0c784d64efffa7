namespace Ixdalin.Net.Amc.Communications.NetworkConfiguration;

/// <summary>
/// Representation of the AMC network settings.
/// </summary>
public sealed class NetworkSettings
{
    /// <summary>
    /// Constructor of <see cref="NetworkSettings"/>.
    /// </summary>
    /// <param name="hostname">The AMC hostname.</param>
    /// <param name="useDhcp">true, if uses DHCP, false if uses static IP.</param>
    /// <param name="staticAddress">The static IP address to be used or ignored if useDhcp is enabled.</param>
    /// <param name="port">The port open on the device.</param>
    /// <param name="useGateway">true, if the gateway address is used.</param>
    /// <param name="gatewayAddress">The IP address of the gateway.</param>
    /// <param name="subnetMask">The address of the subnet mask.</param>
    public NetworkSettings(
        string hostname,
        bool useDhcp,
        IPAddress staticAddress,
        int port,
        bool useGateway,
        IPAddress gatewayAddress,
        IPAddress subnetMask)
    {
        if (string.IsNullOrEmpty(hostname))
        {
            throw new ArgumentNullException(nameof(hostname));
        }

        Hostname = hostname;
        UseDhcp = useDhcp;
        StaticAddress = staticAddress ?? throw new ArgumentNullException(nameof(staticAddress));

        if (port is < 0 or > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(port));
        }

        Port = port;
        UseGateway = useGateway;
        GatewayAddress = gatewayAddress ?? throw new ArgumentNullException(nameof(gatewayAddress));
        SubnetMask = subnetMask ?? throw new ArgumentNullException(nameof(subnetMask));
    }

    /// <summary>
    /// Hostname of the target AMC device.
    /// </summary>
    public string Hostname { get; }

    /// <summary>
    /// true, if the device is obtaining the network configuration via DHCP, false if uses static IP.
    /// </summary>
    public bool UseDhcp { get; }

    /// <summary>
    /// Static IP address. This value is ignored if <see cref="UseDhcp"/> is true.
    /// </summary>
    public IPAddress StaticAddress { get; }

    /// <summary>
    /// Defines if the device will use gateway address.
    /// </summary>
    public bool UseGateway { get; }

    /// <summary>
    /// Gateway IP address.
    /// </summary>
    public IPAddress GatewayAddress { get; }

    /// <summary>
    /// Subnet mask address.
    /// </summary>
    public IPAddress SubnetMask { get; }

    /// <summary>
    /// The TCP port of the protected TCP channel.
    /// </summary>
    /// <remarks>Will be configured only for AMC devices with DTLS support.</remarks>
    public int Port { get; }
}
