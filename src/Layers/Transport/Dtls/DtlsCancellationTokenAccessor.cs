/*
 * Carries send and receive cancellation tokens into BouncyCastle's token-less transport callbacks
 * through AsyncLocal storage, so each value is seen only by the async flow that set it and by the
 * flows that flow starts.
 */
using System.Threading;

namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Dtls;

/// Per-execution-context tokens, so a send and the receive loop each see their own token
/// without passing it through the DTLS library.
internal static class DtlsCancellationTokenAccessor
{
   private static readonly AsyncLocal<CancellationToken> _sendCancellationToken = new();
   private static readonly AsyncLocal<CancellationToken> _receiveCancellationToken = new();

   public static CancellationToken SendCancellationToken
   {
      get => _sendCancellationToken.Value;
      set => _sendCancellationToken.Value = value;
   }

   public static CancellationToken ReceiveCancellationToken
   {
      get => _receiveCancellationToken.Value;
      set => _receiveCancellationToken.Value = value;
   }
}
