/*
 * Client-side UDP transport over an IAmcUdpClient tied to one remote endpoint. ConnectAsync
 * connects the client, captures the local address, and starts a fire-and-forget loop that
 * publishes every non-empty datagram on WhenPacketReceived until Dispose cancels it or a receive
 * fails; a refused datagram (the device's port closed) is no failure. SendAsync sends to the
 * connected endpoint and treats a partial send as an error. After Dispose, ConnectAsync and
 * SendAsync throw ObjectDisposedException.
 */
using System.Net;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Ixdalin.Net.Amc.Communications.Extensions;
namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Udp;
internal sealed class UdpTransportLayer : IUdpTransportLayer
{
    private readonly IPEndPoint _endPoint;
    private readonly Subject<IReceivedResult> _whenPacketReceived;
    // ----------------------------
    private readonly IAmcUdpClient _amcUdpClient;
    private readonly CancellationTokenSource _receiveCancellationTokenSource;
    private bool _disposed;
    public UdpTransportLayer(IPEndPoint endPoint, IAmcUdpClient amcUdpClient)
    {
        if (endPoint == null)
        {
            throw new ArgumentNullException(nameof(endPoint));
        }
        // Ctor
        _amcUdpClient = amcUdpClient ?? throw new ArgumentNullException(nameof(amcUdpClient));
        if (IsEndpointNotValid(endPoint))
        {
            throw new ArgumentException("The given endpoint is not valid", nameof(endPoint));
        }
        _endPoint = endPoint;
        _whenPacketReceived = new Subject<IReceivedResult>();
        _receiveCancellationTokenSource = new CancellationTokenSource();
        _disposed = false;
    }
    public IPAddress HostIpAddress { get; private set; }
    public async Task ConnectAsync(CancellationToken cancellationToken)
    {
        ThrowIfObjectIsDisposed();
        await _amcUdpClient.ConnectAsync(_endPoint, cancellationToken).ConfigureAwait(false);
        // Read after connecting, because the client reports a host address only while connected;
        // before ConnectAsync it stays null.
        HostIpAddress = _amcUdpClient.HostIpAddress;
        // Discard any exceptions, the whole 'listening' should result in an OperationCanceledException
#pragma warning disable CS4014
        ReceiverBackgroundAsync(_receiveCancellationTokenSource.Token);
#pragma warning restore CS4014
    }
    public async Task SendAsync(byte[] datagram, CancellationToken cancellationToken)
    {
        ThrowIfObjectIsDisposed();
        if (datagram == null)
        {
            throw new ArgumentNullException(nameof(datagram));
        }
        if (datagram.Length == 0)
        {
            throw new ArgumentException("The given datagram is empty", nameof(datagram));
        }
        // A sent count different from the datagram length becomes an IOException.
        if (await _amcUdpClient.SendAsync(datagram, cancellationToken).ConfigureAwait(false) != datagram.Length)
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
        // Cancelling first ends the loop through OperationCanceledException, which completes the
        // stream; the flag makes repeated calls no-ops.
        // Cancel all proper tasks
        _receiveCancellationTokenSource?.Cancel();
        _receiveCancellationTokenSource?.Dispose();
        // Dispose data
        _amcUdpClient?.Dispose();
        _whenPacketReceived?.Dispose();
        _disposed = true;
    }
    private Task ReceiverBackgroundAsync(CancellationToken cancellationToken)
    {
        // Runs on the thread pool, so ConnectAsync returns without waiting for the first datagram.
        return Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var receiveResult = await _amcUdpClient.ReceiveAsync(cancellationToken).ConfigureAwait(false);
                    // Empty datagrams are dropped rather than published.
                    if (receiveResult.Buffer.Length > 0)
                    {
                        var udpReceivedResult = new UdpReceivedResult(receiveResult.Buffer, receiveResult.RemoteEndPoint);
                        _whenPacketReceived.SafeOnNext(udpReceivedResult);
                    }
                }
                catch (OperationCanceledException)
                {
                    _whenPacketReceived.SafeOnCompleted();
                    break;
                }
                catch (ObjectDisposedException)
                {
                    _whenPacketReceived.SafeOnCompleted();
                    break;
                }
                catch (SocketException exception) when (exception.SocketErrorCode == SocketError.ConnectionRefused)
                {
                    // The device's port was closed for an earlier datagram, e.g. while it restarts:
                    // only that datagram is lost, and the next ones are still received.
                }
                catch (Exception exception)
                {
                    // Other exceptions reach subscribers as errors and end the stream and the loop.
                    _whenPacketReceived.SafeOnError(exception);
                    break;
                }
            }
        });
    }
    private void ThrowIfObjectIsDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(GetType().FullName);
        }
    }
    private static bool IsEndpointNotValid(IPEndPoint endpoint) => Equals(endpoint.Address, IPAddress.None) || endpoint.Port == 0;
}
