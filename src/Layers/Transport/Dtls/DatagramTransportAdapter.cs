/*
 * Bridges the multiplex layer to BouncyCastle's blocking DatagramTransport interface so the DTLS
 * protocol can run over it. From construction onward, incoming multiplex packets are turned into
 * notifications and buffered in a blocking queue. Receive takes them one at a time with a timeout.
 * Send wraps bytes in a DTLS-service multiplex packet and blocks until the asynchronous send
 * finishes. Both read their cancellation tokens from DtlsCancellationTokenAccessor, so the caller
 * must set them in the same async flow before the DTLS stack calls in. Close only ends the
 * subscription, and packets already queued stay in the queue.
 */
using System;
using System.Collections.Concurrent;
using System.Reactive;
using System.Reactive.Linq;
using Ixdalin.Net.Amc.Communications.Layers.Multiplex;
using Ixdalin.Net.Amc.Communications.ServiceInventory;
using Nito.AsyncEx;
using Org.BouncyCastle.Crypto.Tls;

namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Dtls;

internal sealed class DatagramTransportAdapter : DatagramTransport, TlsCloseable
{
   /// <summary>
   /// Holds data, errors and completion as Notification values, so an upstream error or end of
   /// stream reaches Receive in order with the data instead of being lost inside the subscription
   /// callback.
   /// </summary>
   private readonly BlockingCollection<Notification<MultiplexPacket>> _multiplexPacketQueue;
   private readonly IMultiplexLayer _multiplexLayer;
   private readonly IDisposable _subscription;
   /// <summary>
   /// Both the send and receive limits come out as 1500 - 200 = 1300 bytes, which leaves room for
   /// headers below a 1500-byte frame.
   /// </summary>
   private const int _mtu = 1500;
   private const int _defaultHeaderLimit = 200;

   public DatagramTransportAdapter(IMultiplexLayer multiplexLayer)
   {
      // ------------------------------------------------------------------------
      _multiplexLayer = multiplexLayer ?? throw new ArgumentNullException(nameof(multiplexLayer));

      _multiplexPacketQueue = [];
      // Subscribing at construction means packets that arrive before the handshake starts are
      // already queued when Receive first runs.
      _subscription = _multiplexLayer.WhenPacketReceived
                                     .Materialize()
                                     .Subscribe(packet => _multiplexPacketQueue.Add(packet));
   }

   // ------------------------------------------------------------------------
   public void Send(byte[] buf, int off, int len)
   {
      var cancellationToken = DtlsCancellationTokenAccessor.SendCancellationToken;
      cancellationToken.ThrowIfCancellationRequested();

      if (buf == null)
      {
         throw new ArgumentNullException(nameof(buf));
      }

      // The leading pattern lets zero through at once; any other offset must lie within the
      // buffer, so off 5 on a 4-byte buffer throws.
      if (off is < 0 or > 0 && (off < 0 || off > buf.Length))
      {
         throw new ArgumentOutOfRangeException(nameof(off));
      }

      if (len is < 0 or > 0 && (len < 0 || len > buf.Length - off))
      {
         throw new ArgumentOutOfRangeException(nameof(len));
      }

      MultiplexPacket multiplexPacket;
      if (off > 0)
      {
         // Temporary Fix: avoid using off > 0, since MultiplexPacket does not contain off property
         var payload = new byte[len];
         // Copying into a fresh array of exactly len bytes gives MultiplexPacket a payload that
         // starts at index zero.
         Array.Copy(buf, off, payload, 0, len);
         multiplexPacket = new MultiplexPacket(ServiceIdentifier.Dtls, payload);
      }
      else
      {
         multiplexPacket = new MultiplexPacket(ServiceIdentifier.Dtls, buf);
      }

#pragma warning disable S7442 // ConfigureAwait(false) should be called after awaiting
      // AsyncContext.Run blocks this synchronous BouncyCastle callback until SendAsync completes,
      // running its continuations on a dedicated context.
      AsyncContext.Run(async () => await _multiplexLayer.SendAsync(multiplexPacket, cancellationToken).ConfigureAwait(false));
#pragma warning restore S7442 // ConfigureAwait(false) should be called after awaiting
   }

   // Note: This function is acting as an async->sync wrapper
   // Execution blocks until a datagram is received, the wait time elapses,
   // or a cancellation is thrown
   public int Receive(byte[] buf, int off, int len, int waitMillis)
   {
      var cancellationToken = DtlsCancellationTokenAccessor.ReceiveCancellationToken;
      cancellationToken.ThrowIfCancellationRequested();

      if (buf == null)
      {
         throw new ArgumentNullException(nameof(buf));
      }

      if (off is < 0 or > 0 && (off < 0 || off > buf.Length))
      {
         throw new ArgumentOutOfRangeException(nameof(off));
      }

      if (len is < 0 or > 0 && (len < 0 || len > buf.Length - off))
      {
         throw new ArgumentOutOfRangeException(nameof(len));
      }

      if (waitMillis < 0)
      {
         throw new ArgumentException("The wait time must be greater than or equal to zero", nameof(waitMillis));
      }

      MultiplexPacket receivedPacket = null;
      // Waits at most waitMillis, where zero means a single poll, and throws
      // OperationCanceledException if the receive token fires.
      if (!_multiplexPacketQueue.TryTake(out var packet, waitMillis, cancellationToken))
      {
         // Timeout, return -1 to indicate no data received
         return -1;
      }

      switch (packet.Kind)
      {
         case NotificationKind.OnNext:
            if (!packet.HasValue)
            {
               break;
            }
            receivedPacket = packet.Value;
            break;
         // Get the packet from the queue based on it's notification type
         case NotificationKind.OnError:
            // An upstream error is rethrown with the original exception kept as the inner
            // exception.
            throw new InvalidOperationException(packet.Exception?.Message, packet.Exception);
         case NotificationKind.OnCompleted:
            // After completion nothing more is queued, so this and every later call end up
            // returning -1.
            break;
         default:
            throw new InvalidOperationException("Invalid notification kind");
      }

      // Empty notifications, completion and empty payloads all read as no data to the DTLS stack.
      if (receivedPacket?.Payload is null or { Length: 0 })
      {
         return -1;
      }

      // service filtering (defensive)
      if (receivedPacket.Service != ServiceIdentifier.Dtls)
      {
         return -1;
      }

      var data = receivedPacket.Payload;

      // clamp to caller buffer
      if (len > data.Length)
      {
         len = data.Length;
      }

      // Copies from the start of the payload into buf at off; a payload longer than len is cut to
      // len bytes.
      Array.Copy(data, 0, buf, off, len);
      return len;
   }

   // ------------------------------------------------------------------------
   public int GetSendLimit()
   {
      return _mtu - _defaultHeaderLimit;
   }

   // ------------------------------------------------------------------------
   public int GetReceiveLimit()
   {
      return _mtu - _defaultHeaderLimit;
   }

   // ------------------------------------------------------------------------
   public void Close()
   {
      _subscription?.Dispose();
   }
}
