/*
 * Immutable holder for one decrypted datagram's bytes, which must not be null.
 */
using System;

namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Dtls;

internal sealed class DtlsReceivedResult : IReceivedResult
{
   public byte[] ReceivedBytes { get; }

   public DtlsReceivedResult(byte[] receivedBytes)
   {
      ReceivedBytes = receivedBytes ?? throw new ArgumentNullException(nameof(receivedBytes));
   }
}
