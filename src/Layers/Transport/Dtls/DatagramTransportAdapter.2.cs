#region

using System;
using System.Collections.Concurrent;
using System.Reactive;
using System.Reactive.Linq;
using Ixdalin.Net.Amc.Communications.Layers.Multiplex;
using Ixdalin.Net.Amc.Communications.ServiceInventory;
using JetBrains.Annotations;
using Nito.AsyncEx;
using Org.BouncyCastle.Crypto.Tls;

#endregion

namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Dtls
{
    internal sealed class DatagramTransportAdapter :
        DatagramTransport,
        TlsCloseable
    {
        private const int _mtu = 1500;
        private const int _defaultHeaderLimit = 200;

        [NotNull]
        private readonly BlockingCollection<Notification<MultiplexPacket>> _multiplexPacketQueue;

        [NotNull]
        private readonly IMultiplexLayer _multiplexLayer;

        [NotNull]
        private readonly IDisposable _subscription;

        // ------------------------------------------------------------------------
        public DatagramTransportAdapter([NotNull] IMultiplexLayer multiplexLayer)
        {
            _multiplexLayer = multiplexLayer ?? throw new ArgumentNullException(nameof(multiplexLayer));
            _multiplexPacketQueue = new BlockingCollection<Notification<MultiplexPacket>>();

            _subscription = _multiplexLayer.WhenPacketReceived
                .Materialize()
                .Subscribe(packet => { _multiplexPacketQueue.Add(packet); });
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

            if (off < 0 || off > buf.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(off));
            }

            if (len < 0 || len > buf.Length - off)
            {
                throw new ArgumentOutOfRangeException(nameof(len));
            }

            MultiplexPacket packetToSend;

            if (off > 0)
            {
                var newBuffer = new byte[len];
                Array.Copy(buf, off, newBuffer, 0, len);

                packetToSend = new MultiplexPacket(ServiceIdentifier.Dtls, newBuffer);
            }
            else
            {
                packetToSend = new MultiplexPacket(ServiceIdentifier.Dtls, buf);
            }

            // The DTLS framework provided by BC is not async at all, and can only call Send() to transmit data.
            // Thus an "Async" over "Sync" method wrapper is used here to allow async completion in the data stream.
            AsyncContext.Run(
                async () =>
                {
                    await _multiplexLayer.SendAsync(packetToSend, cancellationToken)
                        .ConfigureAwait(continueOnCapturedContext: false);
                });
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

            if (off < 0 || off > buf.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(off));
            }

            if (len < 0 || len > buf.Length - off)
            {
                throw new ArgumentOutOfRangeException(nameof(len));
            }

            if (waitMillis < 0)
            {
                throw new ArgumentException(
                    "The wait time must be greater than or equal to zero",
                    nameof(waitMillis));
            }

            MultiplexPacket multiplexPacket = null;

            // Wait until a multiplex packet is received in the queue to be processed.
            if (!_multiplexPacketQueue.TryTake(out var notification, waitMillis, cancellationToken))
            {
                return -1;
            }

            // Get the packet from the queue based on it's notification type
            switch (notification.Kind)
            {
                case NotificationKind.OnError:
                    throw new InvalidOperationException(notification.Exception?.Message, notification.Exception);

                case NotificationKind.OnNext:

                    // The multiplexPacket may be null if:
                    // 1: the received notification type is OnCompleted (Warning: will not occur with this design), or
                    // 2: a null object was passed with notification of type OnNext

                    if (notification.HasValue)
                    {
                        multiplexPacket = notification.Value;
                    }

                    break;
                case NotificationKind.OnCompleted:
                    break;
                default:
                    throw new InvalidOperationException("Invalid notification kind");
            }

            if (multiplexPacket?.Payload == null || multiplexPacket.Payload.Length == 0)
            {
                return -1;
            }

            if (multiplexPacket.Service != ServiceIdentifier.Dtls)
            {
                return -1;
            }

            var payload = multiplexPacket.Payload;

            if (len > payload.Length)
            {
                len = payload.Length;
            }

            Array.Copy(payload, 0, buf, off, len);

            return payload.Length;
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
}
