/*
 * Checks how the transport layers' receive loops handle failure. Fake socket and DTLS clients
 * throw on every receive, and each test asserts that the layer's packet stream faults with that
 * exception and that the loop made exactly one receive call. A third test sends a datagram to a
 * loopback port with no listener, then binds a device to that port and expects its reply through
 * the same host stream.
 */
using System.Net;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Ixdalin.Net.Amc.Communications.Layers.Transport.Dtls;
using Ixdalin.Net.Amc.Communications.Layers.Transport.Socket;
using Ixdalin.Net.Amc.Communications.Layers.Transport.Udp;
using Xunit;

namespace Ixdalin.Net.Amc.Communications.Tests;

/// <summary>
/// A receive that fails reaches the subscribers as the error that ends the stream, and the loop
/// stops there instead of receiving again and again. A datagram refused by a closed port is no such failure.
/// </summary>
public class ReceiveLoopTests
{
    [Fact]
    public async Task AFailingReceiveEndsTheDeviceUdpStreamAndItsLoop()
    {
        // Every ReceiveFromAsync call on this socket throws, so any retry would raise the count
        // above 1.
        var socket = new FailingSocket();
        using var layer = new UdpServerTransportLayer(new IPEndPoint(IPAddress.Loopback, 0), socket, new TargetAddressProvider());
        // ToTask subscribes before ConnectAsync starts the loop, so the error reaches this task.
        var stream = layer.WhenPacketReceived.ToTask();

        await layer.ConnectAsync(CancellationToken.None);

        await Assert.ThrowsAsync<SocketException>(() => stream);
        // The 300 ms pause gives a looping receive time to run again before the count is checked.
        await Task.Delay(300);
        Assert.Equal(1, socket.Receives);
    }

    [Fact]
    public async Task AFailingReceiveEndsTheDtlsStreamAndItsLoop()
    {
        var client = new FailingDtlsClient();
        using var layer = new DatagramTransportLayer(client);
        var stream = layer.WhenPacketReceived.ToTask();

        await layer.ConnectAsync(CancellationToken.None);

        await Assert.ThrowsAsync<IOException>(() => stream);
        await Task.Delay(300);
        Assert.Equal(1, client.Receives);
    }

    [Fact]
    public async Task ARefusedDatagramDoesNotEndTheHostUdpStream()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Nothing is bound to this port yet, so the first datagram finds no socket.
        var endPoint = new IPEndPoint(IPAddress.Loopback, TestPorts.Next());
        using var layer = new UdpTransportLayerFactory().Create(endPoint);
        await layer.ConnectAsync(timeout.Token);
        var reply = layer.WhenPacketReceived.FirstAsync().ToTask(timeout.Token);

        await layer.SendAsync(new byte[] { 1 }, timeout.Token);
        // The delay lets any refusal of the first datagram reach the host socket before the device
        // binds the port.
        await Task.Delay(300, timeout.Token);
        using var device = new UdpClient(endPoint);
        await layer.SendAsync(new byte[] { 2 }, timeout.Token);
        var request = await device.ReceiveAsync(timeout.Token);
        // The device answers from the port the host sends to, so the reply travels through the
        // host's existing stream.
        await device.SendAsync(new byte[] { 3 }, request.RemoteEndPoint, timeout.Token);

        // A reply reaching the subscription shows that the earlier refusal did not end the stream.
        Assert.Equal(new byte[] { 3 }, (await reply).ReceivedBytes);
    }

    private sealed class FailingSocket : IAmcSocket
    {
        /// <summary>
        /// The counter is a public field so that Interlocked can update it from the layer's receive
        /// thread.
        /// </summary>
        public int Receives;

        public int Available => 0;

        public void Bind(EndPoint sourceAddress) { }

        public Task BindAsync(EndPoint sourceAddress, CancellationToken cancellationToken) => Task.CompletedTask;

        public void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, int optionValue) { }

        public void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, bool optionValue) { }

        /// <summary>
        /// Sends succeed at once and report every byte as sent.
        /// </summary>
        public Task<int> SendToAsync(byte[] buffer, EndPoint targetAddress, CancellationToken cancellationToken) => Task.FromResult(buffer.Length);

        public Task<SocketReceiveFromResult> ReceiveFromAsync(byte[] buffer, EndPoint remoteEndPoint, CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref Receives);
            throw new SocketException((int)SocketError.NetworkDown);
        }

        public void Dispose() { }
    }

    private sealed class FailingDtlsClient : IDtlsClient
    {
        public int Receives;

        public void Connect() { }

        public void Send(byte[] datagram, int offset, int length) { }

        /// <summary>
        /// Every call throws, so a loop that retried would push Receives past 1.
        /// </summary>
        public int Receive(byte[] datagram, int offset, int length, int waitMillis)
        {
            Interlocked.Increment(ref Receives);
            throw new IOException("The DTLS connection failed.");
        }

        public void Close() { }
    }
}
