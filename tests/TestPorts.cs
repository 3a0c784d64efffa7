using System.Net;
using System.Net.Sockets;

namespace Ixdalin.Net.Amc.Communications.Tests;

/// <summary>
/// Free UDP ports on 127.0.0.1 for the device side of a test.
/// </summary>
internal static class TestPorts
{
    public static int Next()
    {
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }
}
