/*
 * Tests host-side AMC discovery against DiscoveryDevice stacks and bare UDP sockets on loopback.
 * DiscoverAsync is the shared path. It opens a discovery session aimed at one endpoint and waits
 * for the first discovered device. It then cancels the request loop and requires that loop to end
 * by cancellation. The tests check that reply fields map onto DiscoveredAmcDevice and that
 * InternalAmcDiscoveryClient finds a device by MAC and by IP. They check that the device reacts
 * only to discovery requests with the default class name. They also check that an altered reply
 * does not end discovery and that a reply without a hostname still builds a device.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Ixdalin.Net.Amc.Communications.Discovery;
using Ixdalin.Net.Amc.Communications.Layers.Discovery;
using Ixdalin.Net.Amc.Communications.Legacy;
using Ixdalin.Net.Amc.Communications.NetworkConfiguration;
using Xunit;

namespace Ixdalin.Net.Amc.Communications.Tests;

public class DiscoveryTests
{
    [Fact]
    public async Task ClientsPointedAtTwoStacksFindEachWithWhatItSent()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Every optional field differs from a bare response, so each mapping checked below is
        // visible; the second device's response differs in serial and MAC.
        var sent = new DiscoveryResponse(
            PhysicalAddress.Parse("0012AB34CD56"),
            "12345678901234",
            "amc-front",
            3001,
            canChangePort: true,
            canSetGateway: true,
            useDhcp: false,
            usesCustomKey: true,
            useGateway: true,
            staticAddr: IPAddress.Parse("192.168.10.20"),
            gatewayAddr: IPAddress.Parse("192.168.10.1"),
            subnetMask: IPAddress.Parse("255.255.255.0"));
        using var first = await DiscoveryDevice.StartAsync(false, sent, timeout.Token);
        using var second = await DiscoveryDevice.StartAsync(false, DiscoveryDevice.ResponseOf("98765432109876", "0012AB34CD57"), timeout.Token);

        // Each client is aimed at a single endpoint, so it finds that device although two are
        // running.
        var found = await DiscoverAsync(first.EndPoint, timeout.Token);

        Assert.Equal(sent.SerialNo, found.SerialNumber);
        Assert.Equal(sent.MacAddress, found.MacAddress);
        Assert.Equal(first.EndPoint, found.CurrentIpEndpoint);
        Assert.Equal(
            (sent.Hostname, 3001, sent.StaticAddress, sent.GatewayAddress, sent.SubnetMask, false, true),
            (found.NetworkSettings.Hostname, found.NetworkSettings.Port, found.NetworkSettings.StaticAddress, found.NetworkSettings.GatewayAddress,
                found.NetworkSettings.SubnetMask, found.NetworkSettings.UseDhcp, found.NetworkSettings.UseGateway));
        // The flags include SupportsKeyBasedSecurity and HasExtendedData, which no argument of the
        // response above names, besides the flags for the gateway and port options that were set.
        Assert.Equal(
            DiscoveryPacketFlags.SupportsKeyBasedSecurity | DiscoveryPacketFlags.HasExtendedData | DiscoveryPacketFlags.UseGateway
                | DiscoveryPacketFlags.CanChangePort | DiscoveryPacketFlags.CanSetGateway,
            found.Flags);
        Assert.True(found.Capabilities.SupportsKeyBasedSecurity && found.Capabilities.CanChangePort && found.Capabilities.CanSetGateway);
        Assert.True(found.SecurityDetail.HasCustomKey);

        Assert.Equal("98765432109876", (await DiscoverAsync(second.EndPoint, timeout.Token)).SerialNumber);
    }

    [Fact]
    public async Task InternalClientFindsTheDeviceByMacAndByIpOnly()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        using var device = await DiscoveryDevice.StartAsync(false, DiscoveryDevice.ResponseOf("12345678901234", "0012AB34CD56"), timeout.Token);
        var client = new InternalAmcDiscoveryClient(new AmcDiscoveryClientFactory(), device.EndPoint);

        Assert.Equal("12345678901234", (await client.DiscoverAmcAsync(new MacEndPoint(device.Response.MacAddress), timeout.Token)).SerialNumber);
        Assert.Equal("12345678901234", (await client.DiscoverAmcAsync(device.EndPoint, timeout.Token)).SerialNumber);

        // The device answers, but it is not the one sought.
        using var otherDevice = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token);
        // One second bounds the wait, because with no reply matching the MAC the lookup goes on
        // until cancelled; cancellation is therefore the expected outcome.
        otherDevice.CancelAfter(TimeSpan.FromSeconds(1));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => client.DiscoverAmcAsync(new MacEndPoint(PhysicalAddress.Parse("0012AB34CD99")), otherDevice.Token));
    }

    [Fact]
    public async Task OnlyDiscoveryRequestsReachTheDeviceDiscoveryService()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        using var device = await DiscoveryDevice.StartAsync(false, DiscoveryDevice.ResponseOf("12345678901234", "0012AB34CD56"), timeout.Token);
        // Subscribed before any send, so the first requester recorded is the first whose packet
        // the discovery service passes on.
        var firstRequester = device.Stack.DiscoveryService.WhenDiscoveryRequested.FirstAsync().ToTask(timeout.Token);
        var serializer = new AmcDiscoveryPacketSerializer();

        using var stranger = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // Neither a request with another class name nor a packet with another operation may reach
        // WhenDiscoveryRequested or draw a reply.
        await stranger.SendAsync(serializer.Serialize(Packet(DiscoveryOperation.DiscoveryRequest, "OTHER-DEV")), device.EndPoint, timeout.Token);
        await stranger.SendAsync(serializer.Serialize(Packet(DiscoveryOperation.NetworkConfigChange, DiscoveryPacket.DefaultClassName)), device.EndPoint, timeout.Token);
        using var host = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // Sent last and from a second socket, so the requester's endpoint shows which packet got
        // through.
        await host.SendAsync(serializer.Serialize(Packet(DiscoveryOperation.DiscoveryRequest, DiscoveryPacket.DefaultClassName)), device.EndPoint, timeout.Token);

        Assert.Equal(host.Client.LocalEndPoint, await firstRequester);
        Assert.Equal(80, (await host.ReceiveAsync(timeout.Token)).Buffer.Length);
        // Nothing is queued on the stranger's socket, so neither of its packets drew a reply.
        Assert.Equal(0, stranger.Available);
    }

    [Fact]
    public async Task APacketThatIsNoDiscoveryReplyDoesNotEndDiscovery()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // A bare socket plays the device, so the test decides exactly what is answered and in
        // which order.
        using var device = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var reply = new AmcDiscoveryPacketSerializer().Serialize(new DiscoveryPacket(DiscoveryOperation.NetworkConfigChange, DiscoveryPacket.DefaultClassName,
            DiscoveryPacketFlags.None, PhysicalAddress.Parse("0012AB34CD56"), "12345678901234", "amc-1234", IPAddress.Loopback, IPAddress.Any,
            IPAddress.Any, 10001, string.Empty));
        // One byte of the decrypted reply is changed and the result is encrypted again with the
        // same instance, giving a packet that differs from the genuine reply.
        var blowfish = new Blowfish(new byte[7]);
        var unknownOperation = blowfish.DecryptFinal(reply, 0, reply.Length);
        unknownOperation[14] = (byte)'x';
        // The altered packet answers the request first and the genuine reply second; discovery
        // must pass over the first and report the second.
        var answering = Task.Run(async () =>
        {
            var request = await device.ReceiveAsync(timeout.Token);
            await device.SendAsync(blowfish.EncryptFinal(unknownOperation, 0, unknownOperation.Length), request.RemoteEndPoint, timeout.Token);
            await device.SendAsync(reply, request.RemoteEndPoint, timeout.Token);
        });

        // LocalEndPoint holds the port the OS picked for the bind to port 0.
        var found = await DiscoverAsync((IPEndPoint)device.Client.LocalEndPoint, timeout.Token);

        // Awaited after discovery, so a failed send on the answering side still fails the test.
        await answering;
        Assert.Equal("12345678901234", found.SerialNumber);
    }

    [Fact]
    public void AReplyWithoutHostnameStillBuildsADevice()
    {
        var reply = new DiscoveryPacket(
            DiscoveryOperation.DiscoveryReply,
            DiscoveryPacket.DefaultClassName,
            DiscoveryPacketFlags.SupportsKeyBasedSecurity,
            PhysicalAddress.Parse("0012AB34CD56"),
            "12345678901234",
            string.Empty,
            IPAddress.Loopback,
            IPAddress.Any,
            IPAddress.Any,
            10001,
            false);

        // The builder is called directly with no network; an empty hostname is carried through as
        // empty rather than rejected.
        var device = new DiscoveredAmcDeviceBuilder().Build(new IPEndPoint(IPAddress.Loopback, 10001), reply);

        Assert.Equal(string.Empty, device.NetworkSettings.Hostname);
    }

    /// <summary>
    /// Returns the first device from WhenAmcDiscovered. The subscription is made before
    /// DiscoverAmcAsync starts sending and uses the caller's token. The requests run under a linked
    /// token that the finally block cancels, and the assertion there requires the request loop to
    /// end by cancellation.
    /// </summary>
    private static async Task<DiscoveredAmcDevice> DiscoverAsync(IPEndPoint device, CancellationToken cancellationToken)
    {
        using var session = await new AmcDiscoveryClientFactory().CreateClientSessionAsync(cancellationToken, device);
        using var discovering = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var found = session.Client.WhenAmcDiscovered.FirstAsync().ToTask(cancellationToken);
        var requests = session.Client.DiscoverAmcAsync(discovering.Token);
        try
        {
            return await found;
        }
        finally
        {
            discovering.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => requests);
        }
    }

    /// <summary>
    /// The packets built here differ only in operation and class name; every other field is zero,
    /// empty or Any.
    /// </summary>
    private static DiscoveryPacket Packet(DiscoveryOperation operation, string deviceClassName) =>
        new(operation, deviceClassName, DiscoveryPacketFlags.None, new PhysicalAddress(new byte[6]), string.Empty, string.Empty,
            IPAddress.Any, IPAddress.Any, IPAddress.Any, 0, string.Empty);
}
