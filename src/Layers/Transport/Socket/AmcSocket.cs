/*
 * Thin wrapper over a System.Net.Sockets.Socket that turns the Begin/End send and receive calls
 * into cancellable tasks and guards each call with a disposed flag. The constructor creates the
 * socket, and this class owns it. Dispose shuts the socket down if connected, disposes it and
 * clears the field. After that, Available reports 0 and the other calls throw
 * ObjectDisposedException.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;
namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Socket;
[ExcludeFromCodeCoverage]
internal sealed class AmcSocket : IAmcSocket
{
    private System.Net.Sockets.Socket _socket;
    private bool _isDisposed;
    public int Available => _socket?.Available ?? 0;
    public AmcSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType)
    {
        _socket = new System.Net.Sockets.Socket(addressFamily, socketType, protocolType);
    }
    public void Bind(EndPoint sourceAddress)
    {
        if (sourceAddress == null)
        {
            throw new ArgumentNullException(nameof(sourceAddress));
        }
        // The null check comes before the disposed check, so a null address reports
        // ArgumentNullException even after Dispose.
        ThrowIfObjectIsDisposed();
        _socket?.Bind(sourceAddress);
    }
    public Task BindAsync(EndPoint sourceAddress, CancellationToken cancellationToken)
    {
        if (sourceAddress == null)
        {
            throw new ArgumentNullException(nameof(sourceAddress));
        }
        // Bind runs on the thread pool; the token only prevents it from starting, and a disposed
        // socket shows up as a faulted task.
        return Task.Run(() => Bind(sourceAddress), cancellationToken);
    }
    public void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, int optionValue)
    {
        ThrowIfObjectIsDisposed();
        _socket?.SetSocketOption(optionLevel, optionName, optionValue);
    }
    public void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, bool optionValue)
    {
        ThrowIfObjectIsDisposed();
        _socket.SetSocketOption(optionLevel, optionName, optionValue);
    }
    public Task<int> SendToAsync(byte[] buffer, EndPoint targetAddress, CancellationToken cancellationToken)
    {
        if (buffer == null)
        {
            throw new ArgumentNullException(nameof(buffer));
        }
        if (targetAddress == null)
        {
            throw new ArgumentNullException(nameof(targetAddress));
        }
        // The socket is copied to a local before the disposed check, so the completion callback
        // uses the same instance even if Dispose later clears the field.
        var socket = _socket;
        ThrowIfObjectIsDisposed();
        var asyncResult = socket.BeginSendTo(
            buffer,
            0,
            buffer.Length,
            SocketFlags.None,
            targetAddress,
            null,
            null);
        // WaitAsync stops waiting on cancellation, but the send started by BeginSendTo keeps
        // running.
        return Task<int>.Factory.FromAsync(asyncResult, iAsyncResult => socket.EndSendTo(asyncResult)).WaitAsync(cancellationToken);
    }
    public async Task<SocketReceiveFromResult> ReceiveFromAsync(byte[] buffer, EndPoint remoteEndPoint, CancellationToken cancellationToken)
    {
        if (buffer == null)
        {
            throw new ArgumentNullException(nameof(buffer));
        }
        if (remoteEndPoint == null)
        {
            throw new ArgumentNullException(nameof(remoteEndPoint));
        }
        var socket = _socket;
        ThrowIfObjectIsDisposed();
        // remoteEndPoint is passed by ref as a template. EndReceiveFrom writes the actual sender
        // into the same variable, which the lambda captures, so the result carries the sender
        // rather than the template.
        var asyncResult = socket.BeginReceiveFrom(
            buffer,
            0,
            buffer.Length,
            SocketFlags.None,
            ref remoteEndPoint,
            null,
            null);
        var receivedBytes = await Task<int>.Factory
                                   .FromAsync(asyncResult, iAsyncResult => socket.EndReceiveFrom(asyncResult, ref remoteEndPoint))
                                   .WaitAsync(cancellationToken).ConfigureAwait(false);
        return new SocketReceiveFromResult {ReceivedBytes = receivedBytes, RemoteEndPoint = remoteEndPoint};
    }
    public void Dispose()
    {
        // Repeat calls return at once; the flag is set before shutdown, so any later call sees the
        // object as disposed.
        if (_isDisposed || _socket == null)
        {
            return;
        }
        _isDisposed = true;
        if (_socket.Connected)
        {
            _socket.Shutdown(SocketShutdown.Both);
        }
        _socket.Dispose();
        _socket = null;
    }
    private void ThrowIfObjectIsDisposed()
    {
        if (_isDisposed)
        {
            throw new ObjectDisposedException(GetType().FullName);
        }
    }
}
