/*
 * Server-side UDP transport over an IAmcSocket. ConnectAsync binds to the given endpoint and
 * starts a background loop that publishes each datagram on WhenPacketReceived. The loop also
 * records each sender in the shared ITargetAddressProvider, and SendAsync always sends to that
 * address. Replies therefore go to whoever sent last, unless another component overwrites the
 * address. Dispose cancels the loop, then releases the socket and the subject.
 */
using System.Net;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Ixdalin.Net.Amc.Communications.Extensions;
using Ixdalin.Net.Amc.Communications.Layers.Transport.Socket;
namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Udp;
internal sealed class UdpServerTransportLayer : ITransportLayer
{
    /// <summary>
    /// Replies may cross routers; a DTLS record of up to 1500 bytes (the MTU) fits the receive buffer.
    /// </summary>
    private const int _timeToLive = 64;
    private const int _receiveBufferSize = 1500;
    private readonly EndPoint _endPoint;
    private readonly IAmcSocket _udpSocket;
    private readonly ITargetAddressProvider _targetAddressProvider;
    private readonly Subject<IReceivedResult> _whenPacketReceived;
    private readonly CancellationTokenSource _receiveCancellationTokenSource;
    /// <summary>
    /// Holds the receive loop task; nothing in this class awaits it.
    /// </summary>
    private Task _backGroundTask;
    private bool _disposed;
    public UdpServerTransportLayer(EndPoint endPoint, IAmcSocket udpSocket, ITargetAddressProvider targetAddressProvider)
    {
        _endPoint = endPoint ?? throw new ArgumentNullException(nameof(endPoint));
        _udpSocket = udpSocket ?? throw new ArgumentNullException(nameof(udpSocket));
        _targetAddressProvider = targetAddressProvider ?? throw new ArgumentNullException(nameof(targetAddressProvider));
        _whenPacketReceived = new Subject<IReceivedResult>();
        _receiveCancellationTokenSource = new CancellationTokenSource();
        _disposed = false;
    }
    public IPAddress HostIpAddress { get; }
    public async Task ConnectAsync(CancellationToken cancellationToken)
    {
        // The int overload sets the hop count itself; the bool overload would set it to 1.
        _udpSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.IpTimeToLive, _timeToLive);
        await _udpSocket.BindAsync(_endPoint, cancellationToken).ConfigureAwait(false);
        // The loop starts only after the bind completes, so ReceiveFromAsync never runs on an
        // unbound socket. The OnlyOnFaulted continuation observes a fault from the loop.
        _backGroundTask = Task.Run(() => ReceiverBackgroundAsync(_receiveCancellationTokenSource.Token))
                              .ContinueWith(task => { }, TaskContinuationOptions.OnlyOnFaulted);
    }
    public async Task SendAsync(byte[] buffer, CancellationToken cancellationToken)
    {
        // No target is known until a datagram has been received or the adapter has set one, so
        // sending before that fails.
        if (_targetAddressProvider.TargetAddress == null)
        {
            throw new InvalidOperationException("Set source address");
        }
        if (buffer == null)
        {
            throw new ArgumentNullException(nameof(buffer));
        }
        if (buffer.Length == 0)
        {
            throw new ArgumentException("The given datagram is empty", nameof(buffer));
        }
        // A short send count is turned into an IOException rather than returned to the caller.
        if (await _udpSocket.SendToAsync(buffer, _targetAddressProvider.TargetAddress, cancellationToken).ConfigureAwait(false) !=
            buffer.Length)
        {
            throw new IOException("Not all bytes provided have been sent");
        }
    }
    public IObservable<IReceivedResult> WhenPacketReceived => _whenPacketReceived.AsObservable();
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Cancelling first makes the loop end through OperationCanceledException, which completes
        // the stream; the flag makes repeated calls no-ops.
        _receiveCancellationTokenSource?.Cancel();
        _receiveCancellationTokenSource?.Dispose();
        _udpSocket?.Dispose();
        _whenPacketReceived?.Dispose();
        _disposed = true;
    }
    private async Task ReceiverBackgroundAsync(CancellationToken cancellationToken)
    {
        // Passed as the endpoint template for ReceiveFromAsync; the actual sender comes back in
        // the result.
        var remoteEndPoint = _endPoint;
        while (true)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A new MTU-sized buffer for each receive means an array already published is
                // never overwritten. The payload is then copied down to the received count; for
                // example, 12 bytes received gives a 12-element array.
                byte[] receivedBuffer = new byte[_receiveBufferSize];
                var socketReceiveFromResult = await _udpSocket.ReceiveFromAsync(receivedBuffer, remoteEndPoint, cancellationToken)
                                                              .ConfigureAwait(false);
                if (socketReceiveFromResult.ReceivedBytes <= 0)
                {
                    continue;
                }
                var udpReceivedResult = new UdpReceivedResult(receivedBuffer.Take(socketReceiveFromResult.ReceivedBytes).ToArray(),
                                                              socketReceiveFromResult.RemoteEndPoint);
                // The target is updated before publishing, so a subscriber can reply to this
                // sender at once through SendAsync; the lock is the one the adapter holds while it
                // sends to a target of its own.
                lock (_targetAddressProvider)
                {
                    _targetAddressProvider.TargetAddress = socketReceiveFromResult.RemoteEndPoint;
                }
                _whenPacketReceived.SafeOnNext(udpReceivedResult);
            }
            catch (OperationCanceledException)
            {
                // Cancellation from Dispose, or a disposed socket, completes the stream and ends
                // the loop.
                _whenPacketReceived.SafeOnCompleted();
                break;
            }
            catch (ObjectDisposedException)
            {
                _whenPacketReceived.SafeOnCompleted();
                break;
            }
            catch (Exception exception)
            {
                // Any other failure is passed to subscribers and ends the stream, so the loop ends
                // too.
                _whenPacketReceived.SafeOnError(exception);
                break;
            }
        }
    }
}
