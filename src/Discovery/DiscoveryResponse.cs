/*
 * Holds the settings a device reports in a discovery reply and checks them as it is built. The
 * constructor rejects a missing MAC, serial or hostname and any port outside 0 to 65535, and fills
 * absent addresses with IPAddress.Any. It then requires a static address when DHCP is off, and a
 * gateway and subnet mask when the gateway is used.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;

namespace Ixdalin.Net.Amc.Communications.Discovery;

public class DiscoveryResponse
{
    /// <summary>
    /// This is also the port reported whenever the port cannot be changed.
    /// </summary>
    private const ushort _defaultPort = 10001;

    public PhysicalAddress MacAddress { get; }

    public string SerialNo { get; }

    public string Hostname { get; }

    public IPAddress StaticAddress { get; }

    public IPAddress GatewayAddress { get; }

    public IPAddress SubnetMask { get; }

    public ushort Port { get; }

    public bool CanChangePort { get; }

    public bool CanSetGateway { get; }

    public bool UseDhcp { get; }

    public bool UseGateway { get; }

    public bool UsesCustomKey { get; }

    public DiscoveryResponse(PhysicalAddress macAddress, string serialNo, string hostName, int port = _defaultPort, bool canChangePort = true, bool canSetGateway = true, bool useDhcp = true, bool usesCustomKey = false, bool useGateway = false, IPAddress staticAddr = null, IPAddress gatewayAddr = null, IPAddress subnetMask = null)
    {
        if (macAddress == null)
        {
            throw new ArgumentNullException(nameof(macAddress));
        }

        if (string.IsNullOrEmpty(serialNo))
        {
            throw new ArgumentNullException(nameof(serialNo));
        }

        if (string.IsNullOrEmpty(hostName))
        {
            throw new ArgumentNullException(nameof(hostName));
        }

        // The port is checked as an int before narrowing, so out-of-range values fail here instead
        // of wrapping in the ushort cast.
        if (port < 0 || port > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(port));
        }


        MacAddress = macAddress;
        StaticAddress = staticAddr ?? IPAddress.Any;
        GatewayAddress = gatewayAddr ?? IPAddress.Any;
        SubnetMask = subnetMask ?? IPAddress.Any;
        SerialNo = serialNo;
        Hostname = hostName;
        Port = (ushort)port;
        CanChangePort = canChangePort;
        CanSetGateway = canSetGateway;
        UseDhcp = useDhcp;
        UseGateway = useGateway;
        UsesCustomKey = usesCustomKey;

        if (!UseDhcp && (StaticAddress == IPAddress.Any || StaticAddress == IPAddress.None))
        {
            throw new ArgumentException("No valid gateway address specified.", nameof(gatewayAddr));
        }

        // The gateway must be neither Any nor None, while the subnet mask only has to differ from
        // Any.
        if (UseGateway)
        {
            if (IPAddress.Any.Equals(GatewayAddress) || IPAddress.None.Equals(GatewayAddress))
            {
                throw new ArgumentException("No valid gateway address specified.", nameof(gatewayAddr));
            }

            if (IPAddress.Any.Equals(SubnetMask))
            {
                throw new ArgumentException("No valid subnet mask specified.", nameof(subnetMask));
            }
        }

        // The fixed port is applied after validation and overrides the argument, so port 3001 with
        // canChangePort false yields a Port of 10001.
        if (!canChangePort)
        {
            Port = _defaultPort;
        }
    }
}
