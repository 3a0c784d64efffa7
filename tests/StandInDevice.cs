using System.Net;
using System.Net.NetworkInformation;
using Ixdalin.Net.Amc.Communications.Stubs;

namespace Ixdalin.Net.Amc.Communications.Tests;

/// <summary>
/// Starts the stand-in AMC device on a free port of 127.0.0.1; FixedKeyProvider pairs with it.
/// </summary>
internal static class StandInDevice
{
    public const string SerialNumber = "12345678901234";

    public static async Task<AmcDevice> StartAsync(bool smartSec, CancellationToken cancellationToken, HscSession hscSession = null, string coldStartReplyType = "q2")
    {
        var device = new AmcDevice(new IPEndPoint(IPAddress.Loopback, TestPorts.Next()), SerialNumber, PhysicalAddress.Parse("0011223344AA"), smartSec, hscSession, coldStartReplyType);
        await device.StartAsync(cancellationToken);
        return device;
    }

    /// <summary>
    /// The device restarts its stack after a cold start and when a DTLS session ends; while it does, a host's datagram
    /// finds no socket and its session fails, so the next session waits a moment, as a host waits for a device to restart.
    /// </summary>
    public static Task WaitForRestartAsync(CancellationToken cancellationToken) => Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
}
