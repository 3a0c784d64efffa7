/*
 * Starts a device communication stack on loopback whose discovery service answers discovery
 * requests with one fixed DiscoveryResponse. The stack takes its serial number and MAC address
 * from that response, so discovery replies and stack identity agree, and its connection callbacks
 * do nothing. StartAsync initializes the stack before subscribing to requests, and Dispose ends
 * that subscription before disposing the stack.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Reactive.Linq;
using Ixdalin.Net.Amc.Communications.Discovery;

namespace Ixdalin.Net.Amc.Communications.Tests;

/// <summary>
/// A device stack from DeviceCommunicationStackFactory on 127.0.0.1 and a free port, with the
/// fixed key, whose DiscoveryService answers each discovery request with <see cref="Response"/>.
/// </summary>
internal sealed class DiscoveryDevice : IDisposable
{
    /// <summary>
    /// The subscription that sends the replies; only StartAsync sets it, hence the null check in
    /// Dispose.
    /// </summary>
    private IDisposable _answering;

    private DiscoveryDevice(bool smartSec, DiscoveryResponse response)
    {
        EndPoint = new IPEndPoint(IPAddress.Loopback, TestPorts.Next());
        Response = response;
        Stack = DeviceCommunicationStackFactory.Create(new AmcConfiguration(
            EndPoint.Address,
            EndPoint.Port,
            response.SerialNo,
            response.MacAddress,
            new FixedKeyDeviceKeyProvider(),
            EndPoint,
            () => { },
            () => { },
            () => { },
            smartSec));
    }

    public IPEndPoint EndPoint { get; }

    public DiscoveryResponse Response { get; }

    public IDeviceCommunicationStack Stack { get; }

    /// <summary>
    /// Builds a minimal response whose hostname is "amc-" plus the serial's last four characters,
    /// so "12345678901234" gives "amc-1234"; a serial shorter than four characters makes the range
    /// throw.
    /// </summary>
    public static DiscoveryResponse ResponseOf(string serialNumber, string macAddress) =>
        new(PhysicalAddress.Parse(macAddress), serialNumber, "amc-" + serialNumber[^4..]);

    public static async Task<DiscoveryDevice> StartAsync(bool smartSec, DiscoveryResponse response, CancellationToken cancellationToken)
    {
        var device = new DiscoveryDevice(smartSec, response);
        await device.Stack.InitializeAsync(cancellationToken);
        var discovery = device.Stack.DiscoveryService;
        // SelectMany sends a reply for each requester without waiting for earlier sends. The empty
        // error handler keeps a failed send from throwing out of the subscription, though such an
        // error still ends the answering.
        device._answering = discovery.WhenDiscoveryRequested
            .SelectMany(requester => Observable.FromAsync(ct => discovery.SendDiscoveryResponseAsync(response, requester, ct)))
            .Subscribe(_ => { }, _ => { });
        return device;
    }

    public void Dispose()
    {
        _answering?.Dispose();
        Stack.Dispose();
    }

    private sealed class FixedKeyDeviceKeyProvider : IDeviceKeyProvider
    {
        public DeviceKeyKind GetDeviceKeyKind(IPEndPoint endPoint) => DeviceKeyKind.FixedKey;

        public string GetDisplayKey(IPEndPoint endPoint) => null;

        public byte[] GetDeviceCommunicationKey(IPEndPoint endPoint) => null;
    }
}
