using System.Net;
using System.Net.NetworkInformation;
using Ixdalin.Net.Amc.Communications.Stubs;

namespace Ixdalin.Net.Amc.Communications.Tests;

/// <summary>
/// Starts the stand-in AMC device on a free port of 127.0.0.1, and the host's key provider that pairs with it.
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
    /// Uses the fixed key, as the stand-in device does.
    /// </summary>
    public sealed class FixedKeyProvider : IDeviceCommunicationKeyProvider
    {
        public Task<(byte[] ProvisionKey, bool IsStillNeeded)> GetProvisionKeyAsync(EndPoint endPoint, CancellationToken cancellationToken = default)
            => Task.FromResult<(byte[], bool)>((null, true));

        public Task<(byte[] CustomKey, byte[] CustomCaptcha)> GetCustomKeyAsync(EndPoint endPoint, CancellationToken cancellationToken = default)
            => Task.FromResult<(byte[], byte[])>((null, null));
    }
}
