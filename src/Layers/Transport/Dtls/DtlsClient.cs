/*
 * Runs the client side of a pre-shared-key DTLS session over a given DatagramTransport. Connect
 * performs the blocking handshake and keeps the resulting DtlsTransport, which Send and Receive
 * use after checking their arguments, so both need a successful Connect first. Any handshake
 * failure, including a rejected key, surfaces as TimeoutException with the original kept as the
 * inner exception. Close shuts the session and then the underlying datagram transport.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Org.BouncyCastle.Crypto.Tls;
using Org.BouncyCastle.Security;

namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Dtls;

// DTLS client wrapper for BouncyCastle DTLS
[ExcludeFromCodeCoverage]
internal sealed class DtlsClient(TlsPskIdentity dtlsIdentity, DatagramTransport datagramTransport) : IDtlsClient
{
   private readonly TlsPskIdentity _dtlsIdentity = dtlsIdentity ?? throw new ArgumentNullException(nameof(dtlsIdentity));
   private readonly DatagramTransport _datagramTransportAdapter = datagramTransport ?? throw new ArgumentNullException(nameof(datagramTransport));
   /// <summary>
   /// Null until Connect succeeds.
   /// </summary>
   private DtlsTransport _dtlsTransport;

   /// Every handshake failure, including a key mismatch or a bad hint, is rethrown as a
   /// TimeoutException with the cause as inner exception.
   public void Connect()
   {
      PskDtlsClient pskDtlsClient = null;
      try
      {
         // Timeout handling
         var protocol = new DtlsClientProtocol(new SecureRandom());

         pskDtlsClient = new PskDtlsClient(_dtlsIdentity);

         // Blocks until the handshake finishes or fails; the PSK identity callbacks run on this
         // thread during it.
         _dtlsTransport = protocol.Connect(pskDtlsClient, _datagramTransportAdapter);
      }
      catch (Exception connectException)
      {
         // Closes the handles the PSK client collected during the failed attempt before the
         // exception is wrapped.
         pskDtlsClient?.Close();
         throw new TimeoutException("Failed to establish DTLS connection", connectException);
      }
   }

   // Closes the handles registered during the failed handshake.
   public void Send(byte[] datagram, int offset, int length)
   {
      if (datagram == null)
      {
         throw new ArgumentNullException(nameof(datagram));
      }

      // offset == 0 is a valid value, but if it's greater than the datagram length, it's an invalid value
      if (offset is < 0 or > 0 && (offset < 0 || offset > datagram.Length))
      {
         throw new ArgumentOutOfRangeException(nameof(offset));
      }

      // length == 0 is a valid value, but if it's greater than the datagram length, it's an invalid value
      if (length is < 0 or > 0 && (length < 0 || length > datagram.Length - offset))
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

      // offset == 0 is a valid value, but if it's greater than the datagram length, it's an invalid value
      if (offset is < 0 or > 0 && (offset < 0 || offset > datagram.Length))
      {
         throw new ArgumentOutOfRangeException(nameof(offset));
      }

      // length == 0 is a valid value, but if it's greater than the datagram length, it's an invalid value
      if (length is < 0 or > 0 && (length < 0 || length > datagram.Length - offset))
      {
         throw new ArgumentOutOfRangeException(nameof(length));
      }

      // A wait of zero is allowed and passed straight to the DTLS transport.
      if (waitMillis < 0)
      {
         throw new ArgumentException("The wait time must be greater than or equal to zero", nameof(waitMillis));
      }

      // The wait passes straight through; DatagramTransportLayer's loop treats any result that is
      // not positive as no data.
      return _dtlsTransport.Receive(datagram, offset, length, waitMillis);
   }

   /// Closes the session before the underlying datagram transport; either may be null-safe
   /// skipped.
   public void Close()
   {
      // The DTLS session is closed before the adapter, whose Close ends its packet subscription.
      _dtlsTransport?.Close();
      _datagramTransportAdapter?.Close();
   }
}
