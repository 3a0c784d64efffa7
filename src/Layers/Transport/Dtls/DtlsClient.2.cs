using System;
using System.Diagnostics.CodeAnalysis;

using Org.BouncyCastle.Crypto.Tls;
using Org.BouncyCastle.Security;

namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Dtls
{
    // DTLS client wrapper for BouncyCastle DTLS
    [ExcludeFromCodeCoverage]
    internal sealed class DtlsClient : IDtlsClient
    {
        private readonly TlsPskIdentity _dtlsIdentity;

        private readonly DatagramTransport _datagramTransportAdapter;

        private DtlsTransport _dtlsTransport;

        /// <summary>
        /// Each instance holds at most one DTLS session, set by Connect; Send and Receive before a
        /// successful Connect use a null session.
        /// </summary>
        public DtlsClient(TlsPskIdentity dtlsIdentity, [NotNull] DatagramTransport datagramTransport)
        {
            _dtlsIdentity = dtlsIdentity ?? throw new ArgumentNullException(nameof(dtlsIdentity));
            _datagramTransportAdapter = datagramTransport ?? throw new ArgumentNullException(nameof(datagramTransport));
        }

        /// <summary>
        /// Every handshake failure, including a key mismatch or a bad hint, is rethrown as a
        /// TimeoutException with the cause as inner exception.
        /// </summary>
        public void Connect()
        {
            PskDtlsClient _dtlsClient = null;
            try
            {
                DtlsClientProtocol protocol = new DtlsClientProtocol(new SecureRandom());
                _dtlsClient = new PskDtlsClient(_dtlsIdentity);

                _dtlsTransport = protocol.Connect(_dtlsClient, _datagramTransportAdapter);
            }
            catch (Exception e)
            {
                // Closes the handles registered during the failed handshake.
                _dtlsClient?.Close();
                throw new TimeoutException("Failed to establish DTLS connection", e);
            }
        }

        public void Send(byte[] datagram, int offset, int length)
        {
            if (datagram == null)
            {
                throw new ArgumentNullException(nameof(datagram));
            }

            // Offset may equal the length; together with length 0 this allows an empty range at
            // the end.
            if (offset < 0 || offset > datagram.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(offset));
            }

            if (length < 0 || length > datagram.Length - offset)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }

            _dtlsTransport.Send(datagram, offset, length);
        }

        public int Receive(byte[] datagram, int offset, int length, int waitMillis)
        {
            if (datagram == null)
            {
                throw new ArgumentNullException(nameof(datagram));
            }

            if (offset < 0 || offset > datagram.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(offset));
            }

            if (length < 0 || length > datagram.Length - offset)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }

            // A wait of zero is allowed and passed straight to the DTLS transport.
            if (waitMillis < 0)
            {
                throw new ArgumentException("The wait time must be greater than or equal to zero", nameof(waitMillis));
            }

            return _dtlsTransport.Receive(datagram, offset, length, waitMillis);
        }

        /// <summary>
        /// Closes the session before the underlying datagram transport; either may be null-safe
        /// skipped.
        /// </summary>
        public void Close()
        {
            _dtlsTransport?.Close();
            _datagramTransportAdapter?.Close();
        }
    }
}
