/*
 * Runs the host-side access clients against an in-process device stack, started with SmartSec off
 * or on, and checks that bytes pass both ways. Each test starts the device, opens a client session
 * on the device's endpoint and subscribes on both ends. Only then does it send, so that the first
 * packet is not missed. One linked token bounds every step of a test. The collection makes xUnit
 * run these tests one after another.
 */
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text;
using Ixdalin.Net.Amc.Communications.AccessManagement;
using Ixdalin.Net.Amc.Communications.Extensions;
using Ixdalin.Net.Amc.Communications.Layers.Transport.Dtls;
using Ixdalin.Net.Amc.Communications.ServiceInventory;
using Ixdalin.Net.Amc.Communications.SessionManagement;
using Xunit;

namespace Ixdalin.Net.Amc.Communications.Tests;

// DtlsSessionManager.GetInstance and UdpSessionManager.GetDefaultInstance are process-wide.
[Collection("Sessions")]
public class AccessTests
{
    [Fact]
    public async Task TransparentClassicSessionExchangesBytesWithTheDevice()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        using var device = await DeviceStack.StartAsync(false, timeout.Token);
        using var session = await new TransparentClassicAccessClientFactory().CreateClientSessionAsync(device.EndPoint, timeout.Token);

        // FirstAsync().ToTask subscribes at once, before the send below, and completes with the
        // first packet that arrives after that.
        var atDevice = device.Stack.TransparentClassicAccessService.WhenPacketReceived.FirstAsync().ToTask(timeout.Token);
        var atHost = session.Client.WhenPacketReceived.FirstAsync().ToTask(timeout.Token);
        await session.Client.SendAsync(new byte[] { 1, 2, 3 }, timeout.Token);
        Assert.Equal(new byte[] { 1, 2, 3 }, await atDevice);
        await device.Stack.TransparentClassicAccessService.SendAsync(new byte[] { 4, 5 }, timeout.Token);
        Assert.Equal(new byte[] { 4, 5 }, await atHost);
    }

    [Fact]
    public async Task TransparentSecureSessionExchangesBytesWithTheDeviceOverDtls()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var device = await DeviceStack.StartAsync(true, timeout.Token);
        using var session = await new TransparentSecureAccessClientFactory(new FixedKeyProvider()).CreateClientSessionAsync(device.EndPoint, timeout.Token);

        var atDevice = device.Stack.AccessControlManagementService.WhenPacketReceived.FirstAsync().ToTask(timeout.Token);
        var atHost = session.Client.WhenPacketReceived.FirstAsync().ToTask(timeout.Token);
        // The device splits the raw ASCII into the access packet type, which is its first two
        // characters "l9", and the data "000000020000".
        await session.Client.SendAsync(Encoding.ASCII.GetBytes("l9000000020000"), timeout.Token);
        var received = await atDevice;
        Assert.Equal(("l9", "000000020000"), (received.Type, received.Data));
        await device.Stack.AccessControlManagementService.SendAsync("q2", "OK", timeout.Token);
        // The host receives the type and data joined as one string, so "q2" and "OK" come back as
        // "q2OK".
        Assert.Equal("q2OK", Encoding.ASCII.GetString(await atHost));
    }

    [Fact]
    public async Task TransparentSecureSessionIsNotSupportedWithoutSmartSec()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var device = await DeviceStack.StartAsync(false, timeout.Token);

        // Without SmartSec the device does not offer the secure service, so the factory throws
        // before it hands out a session.
        await Assert.ThrowsAsync<NotSupportedException>(
            () => new TransparentSecureAccessClientFactory(new FixedKeyProvider()).CreateClientSessionAsync(device.EndPoint, timeout.Token));
    }

    [Theory]
    [InlineData(false, typeof(ClassicAccessClient))]
    [InlineData(true, typeof(SecureAccessClient))]
    public async Task AccessClientFactoryPicksTheClientByTheDevicesAnswer(bool smartSec, Type expectedClient)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var device = await DeviceStack.StartAsync(smartSec, timeout.Token);
        var wrapper = new TransportLayerExtensionsWrapper();
        var inventory = new ServiceInventoryClientFactory();
        var udpSessionManager = UdpSessionManager.GetDefaultInstance();
        // The factory is built from the same shared session managers that the other factories use,
        // and it picks the client type from the device's answer.
        var factory = new AccessClientFactory(
            wrapper,
            inventory,
            udpSessionManager,
            DtlsSessionManager.GetInstance(wrapper, inventory, udpSessionManager, new DtlsTransportLayerFactory(new FixedKeyProvider(), new KeyHandlingAdapter())));

        using var session = await factory.CreateAsync(device.EndPoint, timeout.Token);
        Assert.IsType(expectedClient, session.Client);

        // The Where filter waits past any packet types other than "l9" that the device receives
        // first.
        var atDevice = device.Stack.AccessControlManagementService.WhenPacketReceived.Where(packet => packet.Type == "l9").FirstAsync().ToTask(timeout.Token);
        // The packet is built by the chosen client's own AccessPacketCreator, so the same check
        // holds for both client types.
        await session.Client.SendAsync(session.Client.AccessPacketCreator.CreatePacket("l9", "000000020000"), timeout.Token);
        Assert.Equal("000000020000", (await atDevice).Data);
    }
}
