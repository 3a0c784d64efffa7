using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Nito.AsyncEx;

namespace Ixdalin.Net.Amc.Communications.Layers.Discovery
{
    /// <summary>
    /// Represents an extension class for the base Socket structure.
    /// Implements the<see cref="IDisposable" />
    /// </summary>
    /// <seealso cref="IDisposable" />
    [ExcludeFromCodeCoverage]
    internal sealed class AmcSocket : IAmcSocket
    {
        /// <summary>
        /// Defines the base socket structure.
        /// </summary>
        private Socket _socket;

        /// <summary>
        /// Define if the current object is disposed.
        /// </summary>
        private bool _isDisposed;

        /// <summary>
        /// Gets the amount of data available
        /// </summary>
        public int Available => _socket?.Available ?? 0;

        /// <summary>
        /// Initializes a new instance of the <see cref="AmcSocket"/> class.
        /// </summary>
        /// <param name="addressFamily">The address family.</param>
        /// <param name="socketType">Type of the socket.</param>
        /// <param name="protocolType">Type of the protocol.</param>
        public AmcSocket(
            AddressFamily addressFamily,
            SocketType socketType,
            ProtocolType protocolType)
        {
            _socket = new Socket(addressFamily, socketType, protocolType);
        }

        /// <summary>
        /// Bind the socket.
        /// </summary>
        /// <param name="sourceAddress">Address of source.</param>
        public void Bind(EndPoint sourceAddress)
        {
            if (sourceAddress == null) throw new ArgumentNullException(nameof(sourceAddress));
            ThrowIfObjectIsDisposed();
            _socket?.Bind(sourceAddress);
        }

        /// <summary>
        /// Sets the socket option.
        /// </summary>
        /// <param name="optionLevel">The option level.</param>
        /// <param name="optionName">Name of the option.</param>
        /// <param name="optionValue">The option value.</param>
        public void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, int optionValue)
        {
            ThrowIfObjectIsDisposed();
            _socket?.SetSocketOption(optionLevel, optionName, optionValue);
        }

        /// <summary>
        /// Send the data asynchrone.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="targetAddress">The target address.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Returns sent bytes count as an async task result.</returns>
        public Task<int> SendToAsync(byte[] buffer, EndPoint targetAddress, CancellationToken cancellationToken)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            if (targetAddress == null) throw new ArgumentNullException(nameof(targetAddress));

            var socket = _socket;
            ThrowIfObjectIsDisposed();
            var sendAsyncResult = socket.BeginSendTo(
                buffer,
                0,
                buffer.Length,
                SocketFlags.None,
                targetAddress,
                null,
                null);

            // bugfix for creating an Task with an IAsyncRequest in a thread with no SynchronizationContext(only for .NET)
            return Task<int>.Factory.FromAsync(sendAsyncResult, _ => socket.EndSendTo(sendAsyncResult)).WaitAsync(cancellationToken);
        }

        /// <summary>
        /// Receive the data asynchrone.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="remoteEndPoint">The remote end point.</param>
        /// <param name="cancellationToken">The cancel token source.</param>
        /// <returns>Returns received bytes count as an async task result.</returns>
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
            var receiveAsyncResult =
                socket.BeginReceiveFrom(
                    buffer,
                    0,
                    buffer.Length,
                    SocketFlags.None,
                    ref remoteEndPoint,
                    null,
                    null);

            // bugfix for creating an Task with an IAsyncRequest in a thread with no SynchronizationContext(only for .NET)
            var receivedBytes =
                await Task<int>.Factory.FromAsync(
                    receiveAsyncResult,
                    _ => socket.EndReceiveFrom(receiveAsyncResult, ref remoteEndPoint))
                    .WaitAsync(cancellationToken)
                    .ConfigureAwait(false);

            return new SocketReceiveFromResult
            {
                ReceivedBytes = receivedBytes,
                RemoteEndPoint = remoteEndPoint,
            };
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        public void Dispose()
        {
            _isDisposed = true;
            if (_socket?.Connected == true)
                _socket.Shutdown(SocketShutdown.Both);
            _socket?.Close();
            _socket = null;
        }

        /// <summary>
        /// Throws the object is disposed exception.
        /// </summary>
        private void ThrowIfObjectIsDisposed()
        {
            if (_isDisposed)
                throw new ObjectDisposedException(GetType().FullName);
        }
    }
}
