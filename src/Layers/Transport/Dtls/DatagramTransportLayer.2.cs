using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

using Ixdalin.Net.Amc.Communications.Extensions;

using Nito.AsyncEx;

using System.Reactive.Subjects;
using System.Reactive.Linq;

namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Dtls
{
    /// <summary>
    /// Wraps a DTLS client as a datagram transport: connects, sends under a lock, and pumps
    /// received records into an observable until disposed.
    /// </summary>
    internal sealed class DatagramTransportLayer : IDtlsTransportLayer
    {
        /// <summary>
        /// Receive buffer size; a record larger than this buffer cannot be delivered whole.
        /// </summary>
        private const int _mtuSize = 1500; 

        private readonly IDtlsClient _dtlsClient;

        private readonly Subject<byte[]> _whenPacketReceived;

        private readonly CancellationTokenSource _receiveCancellationTokenSource;

        private readonly Func<DtlsKeyType> _keyTypeAccessor;

        private readonly AsyncLock _mutex;

        private bool _disposed;

        public DatagramTransportLayer(IDtlsClient dtlsClient, [NotNull] Func<DtlsKeyType> keyTypeAccessor)
        {
            _dtlsClient = dtlsClient ?? throw new ArgumentNullException(nameof(dtlsClient));
            _whenPacketReceived = new Subject<byte[]>();
            _receiveCancellationTokenSource = new CancellationTokenSource();
            _keyTypeAccessor = keyTypeAccessor ?? throw new ArgumentNullException(nameof(keyTypeAccessor));
            _mutex = new AsyncLock();

            _disposed = false;
        }

        public IPAddress HostIpAddress => null;

        public DtlsKeyType GetUsedKeyType()
        {
            return _keyTypeAccessor();
        }

        /// <summary>
        /// The receive loop starts only after the handshake succeeds; if Connect throws, no
        /// receiver runs.
        /// </summary>
        public async Task ConnectAsync(CancellationToken cancellationToken)
        {
            ThrowIfObjectIsDisposed();

            // Connect in background task to enable DTLS client to use timeouts
            await Task.Run(() =>
            {
                // These AsyncLocal values flow into the Task.Run body and what it calls, so they
                // must be set inside the lambda, not before it.
                DtlsCancellationTokenAccessor.SendCancellationToken = cancellationToken;
                DtlsCancellationTokenAccessor.ReceiveCancellationToken = _receiveCancellationTokenSource.Token;
                _dtlsClient.Connect();
            }, cancellationToken).ConfigureAwait(false);

            // Run background task for receiving
            _ = ReceiverBackgroundAsync(_receiveCancellationTokenSource.Token);
        }

        public Task SendAsync(byte[] datagram, CancellationToken cancellationToken)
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

            // Run in background because DTLS client uses mutex to detect DATA and HANDSHAKE timeouts, but doesn't respect cancellation tokens.
            return Task.Run(async () =>
            {
                // Set inside the task so the token flows only to this send's execution context.
                DtlsCancellationTokenAccessor.SendCancellationToken = cancellationToken;
                using (await _mutex.LockAsync(cancellationToken).ConfigureAwait(false))
                {
                    _dtlsClient.Send(datagram, 0, datagram.Length);
                }
            }, cancellationToken);
        }

        public IObservable<byte[]> WhenPacketReceived => _whenPacketReceived.AsObservable();

        /// <summary>
        /// Closing the client first makes a blocked Receive return or throw, so the loop can end;
        /// the token is then cancelled for the next iteration check.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _dtlsClient?.Close();

            _receiveCancellationTokenSource?.Cancel();
            _receiveCancellationTokenSource?.Dispose();

            // The subject is disposed right after cancellation, so a late completion from the
            // receive loop can reach an already disposed subject.
            _whenPacketReceived?.Dispose();

            _disposed = true;
        }

        private Task ReceiverBackgroundAsync(CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                byte[] mtuBuffer = new byte[_mtuSize];
                // Receive waits at most this long, so the cancellation check runs at least once
                // per interval even with no traffic.
                int waitTimeInMs = (int)DefaultTimeIntervals.WaitTimeInMs;

                try
                {
                    while (true)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        int receivedBytes = _dtlsClient?.Receive(mtuBuffer, 0, mtuBuffer.Length, waitTimeInMs) ?? 0;
                        if (receivedBytes > 0)
                        {
                            // Copies only the received bytes, because the buffer is reused on
                            // every iteration and subscribers may keep the array.
                            _whenPacketReceived.SafeOnNext(mtuBuffer.Take(receivedBytes).ToArray());
                        }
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

        private void ThrowIfObjectIsDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
        }
    }
}
