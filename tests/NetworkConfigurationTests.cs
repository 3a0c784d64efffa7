/*
 * Checks network configuration from host to device through three paths. A SmartSec device reached
 * through the client factory receives the settings unchanged. A bare NetworkConfigurationClient,
 * talking over plain UDP to a fake peer, fails on a refusal status or an empty reply. A
 * MacEndPoint is routed to the legacy client, which sends an encrypted config datagram to
 * LegacyDevice. Settings are compared through Fields, a tuple of all seven values, so a difference
 * in any one of them fails the test.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text;
using Ixdalin.Net.Amc.Communications.Discovery;
using Ixdalin.Net.Amc.Communications.Exceptions;
using Ixdalin.Net.Amc.Communications.Layers.Discovery;
using Ixdalin.Net.Amc.Communications.Layers.Multiplex;
using Ixdalin.Net.Amc.Communications.Layers.Transport.Udp;
using Ixdalin.Net.Amc.Communications.Legacy;
using Ixdalin.Net.Amc.Communications.NetworkConfiguration;
using Ixdalin.Net.Amc.Communications.ServiceInventory;
using Xunit;

namespace Ixdalin.Net.Amc.Communications.Tests;

[Collection("Sessions")]
public class NetworkConfigurationTests
{
    private static readonly NetworkSettings _settings = new(
        "amc-lobby",
        false,
        IPAddress.Parse("192.168.10.20"),
        3001,
        true,
        IPAddress.Parse("192.168.10.1"),
        IPAddress.Parse("255.255.255.0"));

    [Fact]
    public async Task SmartSecDeviceGetsExactlyTheSettingsSent()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var device = await DiscoveryDevice.StartAsync(true, DiscoveryDevice.ResponseOf("12345678901234", "0012AB34CD56"), timeout.Token);
        // Subscribing before the session opens makes sure the device's first configuration change
        // is not missed.
        var changed = device.Stack.NetworkConfigurationService.WhenNetworkConfigurationChanged.FirstAsync().ToTask(timeout.Token);

        using (var session = await new NetworkConfigurationClientFactory(new FixedKeyProvider()).CreateClientSessionAsync(device.EndPoint, timeout.Token))
        {
            Assert.IsType<NetworkConfigurationClient>(session.Client);
            await session.Client.ChangeNetworkSettingsAsync(_settings, timeout.Token);
        }

        // Tuples compare value by value, so every field has to come back exactly as it was sent.
        Assert.Equal(Fields(_settings), Fields(await changed));
    }

    [Theory]
    [InlineData(new byte[] { 3 }, 3)]
    [InlineData(new byte[] { 0, 0 }, 0)]
    [InlineData(new byte[0], null)]
    public async Task ARefusalOrAnEmptyReplyFailsTheChange(byte[] status, int? code)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // A plain UdpClient on a free loopback port stands in for the device and answers by hand.
        using var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var udp = new UdpTransportLayerFactory().Create((IPEndPoint)peer.Client.LocalEndPoint);
        await udp.ConnectAsync(timeout.Token);
        // The client talks over the Secure service layer on plain UDP, with no discovery or key
        // exchange in between.
        var client = new NetworkConfigurationClient(new MultiplexLayer(ServiceLayer.Secure, udp), new NetworkSettingsSerializer());

        var change = client.ChangeNetworkSettingsAsync(_settings, timeout.Token);
        var request = await peer.ReceiveAsync(timeout.Token);
        // The first three bytes of the request are checked, and the reply below repeats them
        // before the status bytes.
        Assert.Equal(new byte[] { 0x53, 0x10, 0x00 }, request.Buffer[..3]);
        await peer.SendAsync(new byte[] { 0x53, 0x10, 0x00 }.Concat(status).ToArray(), request.RemoteEndPoint, timeout.Token);

        var failure = await Assert.ThrowsAsync<DeviceOperationFailedException>(() => change);
        Assert.Equal(code, failure.Code);
    }

    [Fact]
    public async Task AMacEndPointGetsTheLegacyClientWhichSendsTheConfigPacket()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var mac = PhysicalAddress.Parse("0012AB34CD56");
        using var device = new LegacyDevice(mac, "12345678901234", "secret");
        // The second argument tells the factory where the legacy device listens.
        var factory = new NetworkConfigurationClientFactory(new FixedKeyProvider(), device.EndPoint);

        // A MacEndPoint makes the factory return the legacy client, as the next line asserts.
        using (var session = await factory.CreateClientSessionAsync(new MacEndPoint(mac), timeout.Token))
        {
            Assert.IsType<LegacyNetworkConfigurationClient>(session.Client);
            await session.Client.ChangeNetworkSettingsAsync(_settings, timeout.Token);
        }

        // WaitAsync bounds the wait for the datagram that the device loop keeps.
        var datagram = await device.ConfigPacket.Task.WaitAsync(timeout.Token);
        var plain = new Blowfish(new byte[7]).DecryptFinal(datagram, 0, datagram.Length);
        // Bytes 0 to 4 and byte 14 of the decrypted datagram must together read "@cfg@>".
        Assert.Equal("@cfg@>", Encoding.ASCII.GetString(plain, 0, 5) + (char)plain[14]);
        // The same datagram, read as a discovery packet, must carry the device's MAC, serial
        // number and legacy password.
        var packet = new AmcDiscoveryPacketSerializer().Deserialize(datagram, 0, datagram.Length);
        Assert.Equal((mac, "12345678901234", "secret"), (packet.MacAddress, packet.SerialNumber, packet.Password));
        // The builder turns the packet into NetworkSettings; the endpoint given here plays no part
        // in the field comparison.
        var sent = new DiscoveredAmcDeviceBuilder().Build(new IPEndPoint(IPAddress.Loopback, 1), packet).NetworkSettings;
        Assert.Equal(Fields(_settings), Fields(sent));
    }

    private static object Fields(NetworkSettings settings) =>
        (settings.Hostname, settings.UseDhcp, settings.StaticAddress, settings.Port, settings.UseGateway, settings.GatewayAddress, settings.SubnetMask);

    /// <summary>
    /// An older device without SmartSec on 127.0.0.1: it answers discovery requests with its
    /// legacy password and keeps the first other datagram it gets.
    /// </summary>
    private sealed class LegacyDevice : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS choose a free loopback port, which EndPoint exposes.
        /// </summary>
        private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));
        private readonly CancellationTokenSource _stop = new();

        public LegacyDevice(PhysicalAddress macAddress, string serialNumber, string password)
        {
            var reply = new AmcDiscoveryPacketSerializer().Serialize(new DiscoveryPacket(
                DiscoveryOperation.DiscoveryRequest,
                DiscoveryPacket.DefaultClassName,
                DiscoveryPacketFlags.None,
                macAddress,
                serialNumber,
                "amc-old",
                IPAddress.Loopback,
                IPAddress.Any,
                IPAddress.Any,
                10001,
                password));
            // Datagrams this validator accepts count as discovery requests and get the prepared
            // reply; any other datagram is offered to ConfigPacket.
            var requests = new DiscoveryPackerSerializer();
            _ = Task.Run(async () =>
            {
                // The loop keeps running until Dispose cancels _stop and closes the socket.
                while (!_stop.IsCancellationRequested)
                {
                    var received = await _udp.ReceiveAsync(_stop.Token);
                    if (requests.ValidateDiscoveryPacket(received.Buffer))
                    {
                        await _udp.SendAsync(reply, received.RemoteEndPoint, _stop.Token);
                    }
                    else
                    {
                        // TrySetResult keeps only the first such datagram; later ones are ignored.
                        ConfigPacket.TrySetResult(received.Buffer);
                    }
                }
            });
        }

        public IPEndPoint EndPoint => (IPEndPoint)_udp.Client.LocalEndPoint;

        /// <summary>
        /// Continuations run asynchronously, so the test's await does not resume on the receive
        /// loop.
        /// </summary>
        public TaskCompletionSource<byte[]> ConfigPacket { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public void Dispose()
        {
            _stop.Cancel();
            _udp.Dispose();
        }
    }
}
