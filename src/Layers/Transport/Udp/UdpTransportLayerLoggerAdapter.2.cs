#region

using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;

#endregion

namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Udp
{
    /// <summary>
    /// (U)DP Layer Logging implementation.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal sealed class UdpTransportLayerLoggerAdapter :
        ITransportLayer
    {
        [NotNull]
        private readonly ITransportLayer _transportLayer;

        [NotNull]
        private readonly IAmcLogger _amcLogger;

        [NotNull]
        private readonly EndPoint _endPoint;

        [NotNull]
        private readonly IDisposable _subscription;

        private bool _disposed;

        public UdpTransportLayerLoggerAdapter(
            [NotNull] ITransportLayer transportLayer,
            [NotNull] IAmcLogger amcLogger,
            [NotNull] EndPoint endPoint)
        {
            _transportLayer = transportLayer ?? throw new ArgumentNullException(nameof(transportLayer));
            _amcLogger = amcLogger ?? throw new ArgumentNullException(nameof(amcLogger));
            _endPoint = endPoint ?? throw new ArgumentNullException(nameof(endPoint));

            _subscription = _transportLayer.WhenPacketReceived.Subscribe(OnPacketReceived);
            _disposed = false;
        }

        /// <inheritdoc />
        public IPAddress HostIpAddress => _transportLayer.HostIpAddress;

        /// <inheritdoc />
        public Task ConnectAsync(CancellationToken cancellationToken)
        {
            ThrowIfObjectIsDisposed();

            _amcLogger.LogInformation(_endPoint, Direction.None, "Connecting...");

            return _transportLayer.ConnectAsync(cancellationToken);
        }

        /// <inheritdoc />
        public Task SendAsync(byte[] datagram, CancellationToken cancellationToken)
        {
            ThrowIfObjectIsDisposed();

            return _transportLayer.SendAsync(datagram, cancellationToken);
        }

        /// <inheritdoc />
        public IObservable<byte[]> WhenPacketReceived => _transportLayer.WhenPacketReceived;

        /// <inheritdoc />
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _amcLogger.LogInformation(_endPoint, Direction.None, "Disposing UDP layer.");

            _transportLayer?.Dispose();
            _amcLogger?.Dispose();
            _subscription?.Dispose();

            _disposed = true;
        }

        private void OnPacketReceived(byte[] datagram)
        {
            if (_disposed)
            {
                return;
            }
        }

        private void ThrowIfObjectIsDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
        }
    }
}
