/*
 * Exercises a DeviceStack at the transport level. A raw UdpClient plays a peer that speaks no
 * DTLS, and a host-side UDP, multiplex and DTLS layering plays a secure client. The tests show
 * what the stack answers on the plain path with and without SmartSec. They show that a DTLS
 * handshake raises Established, and that a host close raises Closed but not Faulted. Without
 * SmartSec, plain datagrams and access packets reach the services, and the services' replies go
 * back out over UDP. Each test starts its own stack and disposes it together with its peer.
 */
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text;
using Ixdalin.Net.Amc.Communications.Layers.Multiplex;
using Ixdalin.Net.Amc.Communications.Layers.Transport.Dtls;
using Ixdalin.Net.Amc.Communications.Layers.Transport.Udp;
using Ixdalin.Net.Amc.Communications.ServiceInventory;
using Xunit;

namespace Ixdalin.Net.Amc.Communications.Tests;

public class DeviceStackTests
{
    /// <summary>
    /// An ASCII access packet opening with the 0x02 control character; the test expects the reply
    /// "UPGRADE!" only when SmartSec is on.
    /// </summary>
    private static readonly byte[] _sdebProbe = Encoding.ASCII.GetBytes("\u0002@A osUPGRADE?");

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task PlainPeerGetsTheInventoryAndUpgradeOnlyWithSmartSec(bool smartSec)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        using var device = await DeviceStack.StartAsync(smartSec, timeout.Token);
        // Connect fixes the default remote endpoint, so SendAsync needs no address and
        // ReceiveAsync takes datagrams from the device.
        using var peer = new UdpClient(device.EndPoint.AddressFamily);
        peer.Connect(device.EndPoint);

        await peer.SendAsync(_sdebProbe, timeout.Token);
        using (var silence = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token))
        {
            // Silence is 1 s without a reply; the reply gets the test's whole 10 s, as under the load of the other tests it can take longer than 1 s.
            silence.CancelAfter(TimeSpan.FromSeconds(smartSec ? 10 : 1));
            // AsTask lets the same receive be awaited either for its datagram or for the
            // cancellation that the silence token causes.
            var probeReply = peer.ReceiveAsync(silence.Token).AsTask();
            if (smartSec)
            {
                Assert.Equal("UPGRADE!", Encoding.ASCII.GetString((await probeReply).Buffer));
            }
            else
            {
                // Without SmartSec the probe must go unanswered, so only the 1 s cancellation ends
                // the receive.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => probeReply);
            }
        }

        // With SmartSec on or off, this three-byte request gets the same five-byte reply, so the
        // plain path still serves it.
        await peer.SendAsync(new byte[] { 0x4D, 0x00, 0x00 }, timeout.Token);
        Assert.Equal(new byte[] { 0x4D, 0x00, 0x00, 0x00, 0x10 }, (await peer.ReceiveAsync(timeout.Token)).Buffer);
    }

    [Fact]
    public async Task HostDtlsClientCompletesTheHandshakeWithSmartSec()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var device = await DeviceStack.StartAsync(true, timeout.Token);
        using var udp = new UdpTransportLayerFactory().Create(device.EndPoint);
        await udp.ConnectAsync(timeout.Token);
        // DTLS runs over a multiplex layer on the connected UDP layer using the normal service
        // layer; the secure inventory then uses a second multiplex layer on top of DTLS.
        var dtls = new DtlsTransportLayerFactory(new FixedKeyProvider(), new KeyHandlingAdapter())
            .Create(device.EndPoint, new MultiplexLayer(ServiceLayer.Normal, udp));

        await dtls.ConnectAsync(timeout.Token);
        // Finishing ConnectAsync on the host does not show the device side is done, so the test
        // also waits for the device's Established callback.
        await device.Established.Task.WaitAsync(timeout.Token);
        var secureInventory = new ServiceInventoryClientFactory().Create(new MultiplexLayer(ServiceLayer.Secure, dtls));
        Assert.True(await secureInventory.IsServiceSupportedAsync(ServiceIdentifier.AccessControlManagement, timeout.Token));

        // The host's close_notify reaches the application.
        dtls.Dispose();
        await device.Closed.Task.WaitAsync(timeout.Token);
        // Checked after Closed has completed: a clean close must not also fire the faulted
        // callback.
        Assert.False(device.Faulted.Task.IsCompleted);
    }

    [Fact]
    public async Task WithoutSmartSecDatagramsAndAccessPacketsComeOutOfTheServices()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        using var device = await DeviceStack.StartAsync(false, timeout.Token);
        using var peer = new UdpClient(device.EndPoint.AddressFamily);
        peer.Connect(device.EndPoint);

        // Subscribed before sending so the first datagram is not missed; FirstAsync ends the
        // subscription after one packet and the token bounds the wait.
        var datagram = device.Stack.TransparentClassicAccessService.WhenPacketReceived.FirstAsync().ToTask(timeout.Token);
        await peer.SendAsync(new byte[] { 1, 2, 3 }, timeout.Token);
        Assert.Equal(new byte[] { 1, 2, 3 }, await datagram);

        var accessPacket = device.Stack.AccessControlManagementService.WhenPacketReceived.FirstAsync().ToTask(timeout.Token);
        // The text after the prefix is split into a two-character type and the rest as data, which
        // the assertion below checks as "l9" and "000000020000".
        await peer.SendAsync(Encoding.ASCII.GetBytes("\u0002@A l9000000020000"), timeout.Token);
        var received = await accessPacket;
        Assert.Equal(("l9", "000000020000"), (received.Type, received.Data));

        await device.Stack.AccessControlManagementService.SendAsync("q2", "OK", timeout.Token);
        var reply = (await peer.ReceiveAsync(timeout.Token)).Buffer;
        // The reply carries the same prefix, then '!' before the type, then the data; its last two
        // bytes are cut off before comparing, so their value is not checked.
        Assert.Equal("\u0002@A!q2OK", Encoding.ASCII.GetString(reply, 0, reply.Length - 2));
    }
}
