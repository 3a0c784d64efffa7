/*
 * Runs the server side of a pre-shared-key DTLS session and implements IDtlsClient, so the same
 * transport layer can drive either role. Connect builds a fresh PskDtlsServer and blocks in Accept
 * until a client completes the handshake. A failure tears everything down and surfaces as
 * TimeoutException. The close callback fires when the peer sends close_notify.
 */
using System;
using Org.BouncyCastle.Crypto.Tls;
using Org.BouncyCastle.Security;

namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Dtls;

internal sealed class DtlsServer(TlsPskIdentityManager dtlsIdentityManager, DatagramTransport datagramTransportAdapter, Action onClientConnectionClosed) : IDtlsClient
{
   private PskDtlsServer _pskDtlsServer;
   private DtlsTransport _dtlsTransport;
   private readonly TlsPskIdentityManager _dtlsIdentityManager = dtlsIdentityManager ?? throw new ArgumentNullException(nameof(dtlsIdentityManager));
   private readonly DatagramTransport _datagramTransportAdapter = datagramTransportAdapter ?? throw new ArgumentNullException(nameof(datagramTransportAdapter));
   private readonly Action _onClientConnectionClosed = onClientConnectionClosed ?? throw new ArgumentNullException(nameof(onClientConnectionClosed));
  
   public void Connect()
   {
      try
      {
         // Timeout handling.
         _pskDtlsServer = new PskDtlsServer(_dtlsIdentityManager, _onClientConnectionClosed);
         var protocol = new DtlsServerProtocol(new SecureRandom());
         _dtlsTransport = protocol.Accept(_pskDtlsServer, _datagramTransportAdapter);
      }
      catch(Exception connectException)
      {
         // Close tolerates the half-built state because every member it touches is null-checked.
         Close();
         throw new TimeoutException("Failed to establish DTLS server connection", connectException);
      }
   }

   public void Send(byte[] datagram, int offset, int length)
   {
      _dtlsTransport.Send(datagram, offset, length);
   }

   public int Receive(byte[] datagram, int offset, int length, int waitMillis)
   {
      return _dtlsTransport.Receive(datagram, offset, length, waitMillis);
   }

   public void Close()
   {
      _pskDtlsServer?.Cancel();
      _pskDtlsServer?.Close();
      
      _dtlsTransport?.Close();

      // Clearing both lets a later Connect start from scratch.
      _pskDtlsServer = null;
      _dtlsTransport = null;
   }
}
