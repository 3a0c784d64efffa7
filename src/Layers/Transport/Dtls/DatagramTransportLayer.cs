/*
 * Presents an IDtlsClient as an asynchronous transport layer. ConnectAsync runs the blocking
 * handshake on a pool thread and then starts a background loop that polls Receive and pushes each
 * decrypted datagram to WhenPacketReceived. SendAsync serializes blocking sends behind an async
 * lock. Both paths store their tokens in DtlsCancellationTokenAccessor inside the worker delegate,
 * because the BouncyCastle calls underneath take no token and read them from that async-local
 * state. Dispose closes the client first, then cancels the receive loop and disposes the subject.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Net.Amc.Communications.Extensions;
using Nito.AsyncEx;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Dtls;

/// Wraps a DTLS client as a datagram transport: connects, sends under a lock, and pumps
/// received records into an observable until disposed.
internal sealed class DatagramTransportLayer : IDtlsTransportLayer
{
   /// Receive buffer size; a record larger than this buffer cannot be delivered whole.
   private const int _mtuSize = 1500;
   private readonly IDtlsClient _dtlsClient;
   private readonly Subject<IReceivedResult> _whenPacketReceived = new();
   /// <summary>
   /// One source serves the whole lifetime of the layer: its token stops the receive loop, and it
   /// is cancelled only in Dispose.
   /// </summary>
   private readonly CancellationTokenSource _receiveCancellationTokenSource = new();
   /// <summary>
   /// Read lazily by GetUsedKeyType, so it reports the key type chosen during the handshake rather
   /// than the one known at construction. A layer built without one reports Unknown.
   /// </summary>
   private readonly Func<DtlsKeyType> _keyTypeAccessor;
   private readonly AsyncLock _mutex = new();
   private bool _disposed;

   public DatagramTransportLayer(IDtlsClient dtlsClient, Func<DtlsKeyType> keyTypeAccessor)
   {
      _dtlsClient = dtlsClient ?? throw new ArgumentNullException(nameof(dtlsClient));
      _keyTypeAccessor = keyTypeAccessor ?? throw new ArgumentNullException(nameof(keyTypeAccessor));
   }

   public DatagramTransportLayer(IDtlsClient dtlsClient)
   {
      _dtlsClient = dtlsClient ?? throw new ArgumentNullException(nameof(dtlsClient));
   }

   public IPAddress HostIpAddress => null;
   public DtlsKeyType GetUsedKeyType() => _keyTypeAccessor?.Invoke() ?? DtlsKeyType.Unknown;

   /// The receive loop starts only after the handshake succeeds; if Connect throws, no
   /// receiver runs.
   public async Task ConnectAsync(CancellationToken cancellationToken)
   {
      ThrowIfObjectIsDisposed();
      // Connect in background task to enable DTLS client to use timeouts
      await Task.Run(() =>
      {
         // Set inside the delegate so the values live in the worker's async flow, which is the
         // flow that Connect's blocking calls into the datagram adapter run on.
         DtlsCancellationTokenAccessor.SendCancellationToken = cancellationToken;
         // These AsyncLocal values flow into the Task.Run body and what it calls, so they
         // must be set inside the lambda, not before it.
         DtlsCancellationTokenAccessor.ReceiveCancellationToken = _receiveCancellationTokenSource.Token;

         _dtlsClient.Connect();
      }, cancellationToken).ConfigureAwait(false);
      // Started only after a successful handshake; the task is not awaited, so the loop runs until
      // cancellation, disposal or a receive error.
      ReceiverBackgroundAsync(_receiveCancellationTokenSource.Token);
   }

   // Run background task for receiving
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
         DtlsCancellationTokenAccessor.SendCancellationToken = cancellationToken;
         // The lock keeps concurrent SendAsync calls from entering the DTLS transport at the same
         // time.
         // Set inside the task so the token flows only to this send's execution context.
         using (await _mutex.LockAsync(cancellationToken).ConfigureAwait(false))
         {
            _dtlsClient.Send(datagram, 0, datagram.Length);
         }
      }, cancellationToken);
   }

   public IObservable<IReceivedResult> WhenPacketReceived => _whenPacketReceived.AsObservable();

   /// Closing the client first makes a blocked Receive return or throw, so the loop can end;
   /// the token is then cancelled for the next iteration check.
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

   private Task ReceiverBackgroundAsync(CancellationToken cancellationToken) =>
      Task.Run(() =>
      {
         var receiveBuffer = new byte[_mtuSize];
         var waitTimeInMs = (int)DefaultTimeIntervals.WaitTimeInMs;

         // Receive waits at most this long, so the cancellation check runs at least once
         // per interval even with no traffic.
         while (true)
         {
            try
            {
               cancellationToken.ThrowIfCancellationRequested();

               // Only a positive count publishes anything; -1 on timeout or 0 from a missing
               // client just loops again.
               var numberOfReceivedBytes = _dtlsClient?.Receive(receiveBuffer, 0, receiveBuffer.Length, waitTimeInMs) ?? 0;
               if (numberOfReceivedBytes > 0)
               {
                  // The buffer is reused on every pass, so only the received prefix is copied into
                  // a new array before it is published.
                  var result = new DtlsReceivedResult(receiveBuffer.Take(numberOfReceivedBytes).ToArray());
                  _whenPacketReceived.SafeOnNext(result);
               }
            }
            // Copies only the received bytes, because the buffer is reused on
            // every iteration and subscribers may keep the array.
            catch (OperationCanceledException)
            {
               // Cancellation ends the stream as a normal completion rather than as an error.
               _whenPacketReceived.SafeOnCompleted();
               break;
            }
            catch (ObjectDisposedException)
            {
               _whenPacketReceived.SafeOnCompleted();
               break;
            }
            catch (Exception e)
            {
               // Other failures are reported to subscribers and end the stream and the loop.
               _whenPacketReceived.SafeOnError(e);
               break;
            }
         }
      });

   private void ThrowIfObjectIsDisposed()
   {
      if (_disposed)
      {
         throw new ObjectDisposedException(GetType().FullName);
      }
   }
}
