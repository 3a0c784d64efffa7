/*
 * Configures the BouncyCastle PSK client for DTLS 1.2 only, with PSK-only AES cipher suites and a
 * 30-second handshake timeout. It turns a locally raised fatal handshake_failure alert into
 * SmartSecInvalidKeyException, which DtlsClient.Connect then wraps in TimeoutException. Close
 * handles handed over by the protocol are collected so that Close can shut them, and any error
 * while doing so is swallowed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Ixdalin.Net.Amc.Communications.Exceptions;
using Org.BouncyCastle.Crypto.Tls;

namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Dtls;

[ExcludeFromCodeCoverage]
internal sealed class PskDtlsClient(TlsPskIdentity pskIdentity) : PskTlsClient(pskIdentity)
{
   /// <summary>
   /// Only the fatal level and the handshake-failure description are checked below.
   /// </summary>
   private const int ALRT_LVL_WARNING = 1;  //  Alert level warning
   private const int ALRT_LVL_FATAL = 2;  //  Alert level fatal

   private const int ALRT_DESCRP_CLOSE_NOTIFY = 0;  //  Alert Description
   private const int ALRT_DESCRP_UNEXPECTED_MESSAGE = 10; //  Alert Description
   private const int ALRT_DESCRP_BAD_RECORD_MAC = 20; //  Alert Description
   private const int ALRT_DESCRP_RECORD_OVERFLOW = 22; //  Alert Description
   private const int ALRT_DESCRP_DECOMPRESSION_FAILURE = 30; //  Alert Description
   private const int ALRT_DESCRP_HANDSHAKE_FAILURE = 40; //  Alert Description
   private const int ALRT_DESCRP_BAD_CERTIFICATE = 42; //  Alert Description
   private const int ALRT_DESCRP_UNSUP_CERTIFICATE = 43; //  Alert Description
   private const int ALRT_DESCRP_CERT_REVOKED = 44; //  Alert Description
   private const int ALRT_DESCRP_CERT_EXPIRED = 45; //  Alert Description
   private const int ALRT_DESCRP_CERT_UNKNOWN = 46; //  Alert Description
   private const int ALRT_DESCRP_ILLEGAL_PARAMETER = 47; //  Alert Description
   private const int ALRT_DESCRP_UNKNOWN_CA = 48; //  Alert Description
   private const int ALRT_DESCRP_ACCESS_DENIED = 49; //  Alert Description
   private const int ALRT_DESCRP_DECODE_ERROR = 50; //  Alert Description
   private const int ALRT_DESCRP_DECRYPT_ERROR = 51; //  Alert Description
   private const int ALRT_DESCRP_PROTOCOL_VERSION = 70; //  Alert Description
   private const int ALRT_DESCRP_INSUFFICIENT_SECURITY = 71; //  Alert Description
   private const int ALRT_DESCRP_INTERNAL_ERROR = 80; //  Alert Description
   private const int ALRT_DESCRP_USER_CANCELED = 90; //  Alert Description
   private const int ALRT_DESCRP_NO_RENEGOTIATION = 100; //  Alert Description
   private const int ALRT_DESCRP_UNSUP_EXTENSION = 110; //  Alert Description
   private const int ALRT_DESCRP_UNKNOWN_PSK_IDENTITY = 115; //  [RFC4279]

   private readonly List<TlsCloseable> _closeables = [];

   public override int GetHandshakeTimeoutMillis()
   {
      // 30000 ms means the handshake gives up after 30 seconds.
      return 30000;
   }

   /// <summary>
   /// With the client version and the minimum version both set to DTLS 1.2, a server that
   /// negotiates anything else fails the handshake.
   /// </summary>
   public override ProtocolVersion ClientVersion => ProtocolVersion.DTLSv12;

   public override ProtocolVersion MinimumVersion => ProtocolVersion.DTLSv12;

   /// <summary>
   /// The empty body means the renegotiation flag reported by the handshake is not acted on.
   /// </summary>
   public override void NotifySecureRenegotiation(bool secureRenegotiation)
   {

   }

   public override void NotifyAlertReceived(byte alertLevel, byte alertDescription)
   {
      base.NotifyAlertReceived(alertLevel, alertDescription);
   }

   public override void NotifyAlertRaised(byte alertLevel, byte alertDescription, string message, Exception cause)
   {
      base.NotifyAlertReceived(alertLevel, alertDescription);

      // Only a locally raised fatal handshake_failure is converted; for other alerts the method
      // returns and the library raises its own exception.
      if (alertLevel == ALRT_LVL_FATAL && alertDescription == ALRT_DESCRP_HANDSHAKE_FAILURE)
      {
         throw new SmartSecInvalidKeyException(message);
      }
   }

   public override void NotifySelectedCipherSuite(int selectedCipherSuite)
   {
      base.NotifySelectedCipherSuite(selectedCipherSuite);
   }

   public override void NotifyCloseHandle(TlsCloseable closeable)
   {
      try
      {
         // Null handles are skipped, and errors from the base call are swallowed so that
         // registering a handle never breaks the handshake.
         if (closeable != null)
         {
            _closeables.Add(closeable);
         }
         base.NotifyCloseHandle(closeable);
      }
      catch
      {
         //silent ignore
      }
   }

   public override void Cancel()
   {
      base.Cancel();
   }

   /// <summary>
   /// This is not an override; DtlsClient calls it after a failed Connect.
   /// </summary>
   public void Close()
   {
      try
      {
         foreach (var item in _closeables)
         {
            item?.Close();
         }

         // Clearing the list makes a second Close a no-op.
         _closeables?.Clear();
      }
      catch
      {
         //silent ignore
      }
   }

   public override int[] GetCipherSuites()
   {
      // Listed in preference order: GCM, then CBC, then CCM_8 and CCM, with 128-bit before 256-bit
      // in each pair.
      return
      [
         CipherSuite.TLS_PSK_WITH_AES_128_GCM_SHA256,
         CipherSuite.TLS_PSK_WITH_AES_256_GCM_SHA384,
         CipherSuite.TLS_PSK_WITH_AES_128_CBC_SHA256,
         CipherSuite.TLS_PSK_WITH_AES_256_CBC_SHA384,
         CipherSuite.TLS_PSK_WITH_AES_128_CCM_8,
         CipherSuite.TLS_PSK_WITH_AES_256_CCM_8,
         CipherSuite.TLS_PSK_WITH_AES_128_CCM,
         CipherSuite.TLS_PSK_WITH_AES_256_CCM
      ];
   }
}
