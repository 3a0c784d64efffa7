/*
 * Configures the BouncyCastle PSK server for DTLS 1.2, offering the same PSK-only cipher suites as
 * the client, with keys resolved by the given identity manager. A close_notify alert from the peer
 * triggers the supplied callback. Close handles from the protocol are collected so Close can shut
 * them.
 */
using System;
using System.Collections.Generic;
using Org.BouncyCastle.Crypto.Tls;

namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Dtls;

internal sealed class PskDtlsServer : PskTlsServer
{
   private const int _alertDescriptionCloseNotify = 0;
   private readonly Action _clientConnectionClosed;
   private readonly List<TlsCloseable> _closeables = [];

   public PskDtlsServer(TlsPskIdentityManager pskIdentityManager, Action clientConnectionClosed) : base(pskIdentityManager)
   {
      _clientConnectionClosed = clientConnectionClosed ?? throw new ArgumentNullException(nameof(clientConnectionClosed));
   }

   protected override int[] GetCipherSuites()
   {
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

   /// <summary>
   /// Records DTLS 1.2 in the base version field as well as returning it, whatever the client
   /// offered.
   /// </summary>
   public override ProtocolVersion GetServerVersion() => base.mServerVersion = ProtocolVersion.DTLSv12;

   public override void NotifyAlertReceived(byte alertLevel, byte alertDescription)
   {
      // Description 0 is close_notify; the callback fires for it at any alert level and before the
      // base handling runs.
      if (alertDescription == _alertDescriptionCloseNotify)
      {
         _clientConnectionClosed();
      }
         
      base.NotifyAlertReceived(alertLevel, alertDescription);
   }

   public override void NotifyCloseHandle(TlsCloseable closeHandle)
   {
      try
      {
         if (closeHandle != null)
         {
            _closeables.Add(closeHandle);
         }
         base.NotifyCloseHandle(closeHandle);
      }
      catch
      {
         //silent ignore
      }
   }

   /// <summary>
   /// Errors while closing are swallowed, and clearing the list makes a repeated Close a no-op.
   /// </summary>
   public void Close()
   {
      try
      {
         foreach (var item in _closeables)
         {
            item?.Close();
         }

         _closeables?.Clear();
      }
      catch
      {
         //silent ignore
      }
   }
}
