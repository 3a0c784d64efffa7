namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Socket
{
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Asynchronous UDP socket interface.
/// </summary>
internal interface IAmcSocket : IDisposable
    {
        /// <summary>
        /// Binds a <see cref="IAmcSocket"/> to a local <see cref="EndPoint"/>.
        /// </summary>
        /// <param name="sourceAddress"><see cref="EndPoint"/> to bind to.</param>
        void Bind(EndPoint sourceAddress);

        /// <summary>
        /// Binds a <see cref="IAmcSocket"/> to a local <see cref="EndPoint"/> on the thread pool.
        /// </summary>
        /// <param name="sourceAddress"><see cref="EndPoint"/> to bind to.</param>
        /// <param name="cancellationToken">Token to cancel operation.</param>
        /// <returns>A task that finishes when the socket is bound.</returns>
        Task BindAsync(EndPoint sourceAddress, CancellationToken cancellationToken);

        /// <summary>
        /// Sets the specified Socket option to the specified value.
        /// </summary>
        /// <param name="optionLevel">The option level which is to be configured.</param>
        /// <param name="optionName">The option which is to be configured.</param>
        /// <param name="optionValue">The value to be configured on option.</param>
        void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, int optionValue);

        /// <summary>
        /// Sets the specified Socket option to the specified boolean value.
        /// </summary>
        /// <param name="optionLevel">The option level which is to be configured.</param>
        /// <param name="optionName">The option which is to be configured.</param>
        /// <param name="optionValue">The value to be configured on option.</param>
        void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, bool optionValue);

        /// <summary>
        /// Sends data to a specific destination.
        /// </summary>
        /// <param name="buffer">Buffer to write into.</param>
        /// <param name="targetAddress">Destination to write to.</param>
        /// <param name="cancellationToken">Token to cancel operation.</param>
        /// <returns><see cref="Task{Int32}"/> that finishes when data is successfully sent.</returns>
        Task<int> SendToAsync(byte[] buffer, EndPoint targetAddress, CancellationToken cancellationToken);

        /// <summary>
        /// Receives a datagram from socket.
        /// </summary>
        /// <param name="buffer">Buffer to read into.</param>
        /// <param name="remoteEndPoint">EndPoint from which to receive.</param>
        /// <param name="cancellationToken">Token to cancel operation.</param>
        /// <returns><see cref="Task{TResult}"/> of type <see cref="SocketReceiveFromResult"/>
        /// representing the data that was read.</returns>
        Task<SocketReceiveFromResult> ReceiveFromAsync(byte[] buffer, EndPoint remoteEndPoint, CancellationToken cancellationToken);

        /// <summary>
        /// Gets information about the number of bytes available (bytes received).
        /// </summary>
        int Available { get; }
    }
}
