#region

using System;
using System.IO;
using System.Net;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Net.Amc.Communications.Extensions;
using JetBrains.Annotations;

#endregion

namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Udp
{
    internal sealed class UdpTransportLayer : IUdpTransportLayer
    {
        private readonly IPEndPoint _endPoint;

        [NotNull]
        private readonly Subject<byte[]> _whenPacketReceived;

        // ----------------------------

        [NotNull]
        private readonly IAmcUdpClient _amcUdpClient;

        [NotNull]
        private readonly CancellationTokenSource _receiveCancellationTokenSource;

        private bool _disposed;

        // ------------------------------------------------------------------------

        // Ctor
        public UdpTransportLayer(
            [NotNull] IPEndPoint endPoint,
            [NotNull] IAmcUdpClient amcUdpClient)
        {
            _endPoint = endPoint ?? throw new ArgumentNullException(nameof(endPoint));
            _amcUdpClient = amcUdpClient ?? throw new ArgumentNullException(nameof(amcUdpClient));

            if (IsInvalidEndPoint(endPoint))
            {
                throw new ArgumentException("The given endpoint is not valid", nameof(endPoint));
            }

            _whenPacketReceived = new Subject<byte[]>();
            _receiveCancellationTokenSource = new CancellationTokenSource();

            _disposed = false;
        }

        // ------------------------------------------------------------------------
        public IPAddress HostIpAddress { get; private set; }

        // ------------------------------------------------------------------------
        [ItemNotNull]
        public async Task ConnectAsync(CancellationToken cancellationToken)
        {
            ThrowIfObjectIsDisposed();

            await _amcUdpClient.ConnectAsync(_endPoint, cancellationToken)
                .ConfigureAwait(continueOnCapturedContext: false);

            HostIpAddress = _amcUdpClient.HostIpAddress;

            var backgroundTask = ReceiverBackgroundAsync(_receiveCancellationTokenSource.Token);
        }

        // ------------------------------------------------------------------------
        [ItemNotNull]
        public async Task SendAsync([NotNull] byte[] datagram, CancellationToken cancellationToken)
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

            var sendByteCount = await _amcUdpClient.SendAsync(datagram, cancellationToken)
                .ConfigureAwait(continueOnCapturedContext: false);

            if (sendByteCount != datagram.Length)
            {
                throw new IOException("Not all bytes provided have been sent");
            }
        }

        // ------------------------------------------------------------------------
        [NotNull]
        public IObservable<byte[]> WhenPacketReceived => _whenPacketReceived.AsObservable();
        // ------------------------------------------------------------------------
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // Cancel all proper tasks

            _receiveCancellationTokenSource?.Cancel();
            _receiveCancellationTokenSource?.Dispose();

            // Dispose data

            _amcUdpClient?.Dispose();
            _whenPacketReceived?.Dispose();

            _disposed = true;
        }

        // ------------------------------------------------------------------------
        [NotNull]
        private Task ReceiverBackgroundAsync(CancellationToken cancellationToken)
        {
            return Task.Run(
                async () =>
                {
                    try
                    {
                        while (true)
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            var udpReceiveResult = await _amcUdpClient.ReceiveAsync(cancellationToken)
                                .ConfigureAwait(continueOnCapturedContext: false);

                            if (udpReceiveResult.Buffer.Length == 0)
                            {
                                continue;
                            }

                            _whenPacketReceived.SafeOnNext(udpReceiveResult.Buffer);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        _whenPacketReceived.SafeOnCompleted();
                    }
                    catch (ObjectDisposedException)
                    {
                        _whenPacketReceived.SafeOnCompleted();
                    }
                    catch (Exception ex)
                    {
                        _whenPacketReceived.SafeOnError(ex);
                    }
                });
        }

        // ------------------------------------------------------------------------
        private void ThrowIfObjectIsDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
        }

        // ------------------------------------------------------------------------
        private static bool IsInvalidEndPoint(IPEndPoint endPoint)
        {
            return Equals(endPoint.Address, IPAddress.None) || endPoint.Port == 0;
        }
    }
}
