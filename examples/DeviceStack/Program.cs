/*
 * Example: one AMC device on one UDP address and port, through DeviceCommunicationStackFactory.
 * It answers discovery requests with its own configuration, prints what its services receive, and
 * stops on Ctrl+C or at the end of input. With SmartSec on it uses the fixed key.
 *   dotnet run --project examples/DeviceStack -- <address> <port> <on|off> <serial, 14 characters> [MAC, 12 hex digits]
 */
using System.Net;
using System.Net.NetworkInformation;
using Ixdalin.Net.Amc.Communications;
using Ixdalin.Net.Amc.Communications.Discovery;

if (args.Length is < 4 or > 5 || args[2] is not ("on" or "off") || args[3].Length != 14)
{
    Console.Error.WriteLine("usage: DeviceStack <address> <port> <on|off> <serial, 14 characters> [MAC, 12 hex digits]");
    return 2;
}

var address = IPAddress.Parse(args[0]);
var port = int.Parse(args[1]);
var smartSec = args[2] == "on";
var serial = args[3];
var mac = PhysicalAddress.Parse(args.Length > 4 ? args[4] : "0012AB34CD56");

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.Cancel();
};

using var stack = DeviceCommunicationStackFactory.Create(new AmcConfiguration(
    address,
    port,
    serial,
    mac,
    new FixedKeyProvider(),
    new IPEndPoint(address, port),
    () => Console.WriteLine("DTLS: connection established"),
    () => Console.WriteLine("DTLS: connection faulted"),
    () => Console.WriteLine("DTLS: connection closed"),
    smartSec));
await stack.InitializeAsync(stop.Token);
Console.WriteLine($"Device {serial} ({mac}) on {address}:{port}, SmartSec {args[2]}; Ctrl+C or end of input stops it.");

var configuration = new DiscoveryResponse(mac, serial, "AMC-" + serial[^6..], port, useDhcp: false, staticAddr: address);
stack.DiscoveryService.WhenDiscoveryRequested.Subscribe(host =>
{
    Console.WriteLine($"Discovery: request from {host}");
    stack.DiscoveryService.SendDiscoveryResponseAsync(configuration, host, stop.Token)
        .ContinueWith(send => Console.WriteLine($"Discovery: reply failed: {send.Exception?.GetBaseException().Message}"), TaskContinuationOptions.OnlyOnFaulted);
});
stack.AccessControlManagementService.WhenPacketReceived.Subscribe(packet => Console.WriteLine($"Access control: {packet.Type} {packet.Data}"));
stack.TransparentClassicAccessService?.WhenPacketReceived.Subscribe(datagram => Console.WriteLine($"Transparent: {Convert.ToHexString(datagram)}"));
stack.KeyManagementService?.WhenKeyChangeReceived.Subscribe(data => Console.WriteLine($"Key management: {Convert.ToHexString(data)}"));
stack.NetworkConfigurationService?.WhenNetworkConfigurationChanged.Subscribe(settings =>
    Console.WriteLine($"Network configuration: {settings.Hostname} DHCP {settings.UseDhcp} {settings.StaticAddress}:{settings.Port}"));

var endOfInput = Task.Run(() =>
{
    while (Console.ReadLine() != null)
    {
    }
});
await Task.WhenAny(endOfInput, Task.Delay(Timeout.Infinite, stop.Token));
Console.WriteLine("Stopped.");
return 0;

/// <summary>
/// The device still uses its fixed key, the one derived from its MAC address and serial number.
/// </summary>
internal sealed class FixedKeyProvider : IDeviceKeyProvider
{
    public DeviceKeyKind GetDeviceKeyKind(IPEndPoint endPoint) => DeviceKeyKind.FixedKey;

    public string GetDisplayKey(IPEndPoint endPoint) => null;

    public byte[] GetDeviceCommunicationKey(IPEndPoint endPoint) => null;
}
