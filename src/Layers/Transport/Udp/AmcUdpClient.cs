/*
 * Wraps a UdpClient bound to a local port (0 lets the system pick one) and exposes connect, send
 * and receive as cancellable tasks.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;
namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Udp;
[ExcludeFromCodeCoverage]
internal sealed class AmcUdpClient : IAmcUdpClient
{
    private readonly UdpClient _udpClient;
    // Assign socket port
    internal int ListenerPort { get; }
    public IPAddress HostIpAddress => _udpClient.Client.Connected ? (_udpClient.Client.LocalEndPoint as IPEndPoint)?.Address : null;
    public AmcUdpClient(int port = 0)
    {
        _udpClient = new UdpClient(port);
        var localIpEndPoint = _udpClient.Client.LocalEndPoint as IPEndPoint;
        // Reads back the bound port, so a request for port 0 still reports the port actually
        // assigned.
        ListenerPort = localIpEndPoint?.Port ?? 0;
    }
    public Task ConnectAsync(IPEndPoint endpoint, CancellationToken cancellationToken)
    {
        if (endpoint is null)
        {
            throw new ArgumentNullException(nameof(endpoint));
        }
        // Connect runs on the thread pool; the token only prevents the work from starting if it is
        // already cancelled.
        return Task.Run(() => _udpClient.Connect(endpoint), cancellationToken);
    }
    public Task<int> SendAsync(byte[] datagram, CancellationToken cancellationToken)
    {
        if (datagram is null)
        {
            throw new ArgumentNullException(nameof(datagram));
        }
        // WaitAsync ends the wait when cancelled, but the send itself still runs.
        return _udpClient.SendAsync(datagram, datagram.Length).WaitAsync(cancellationToken);
    }
    public Task<UdpReceiveResult> ReceiveAsync(CancellationToken cancellationToken) => _udpClient.ReceiveAsync().WaitAsync(cancellationToken);
    public void Dispose() => _udpClient?.Dispose();
}
