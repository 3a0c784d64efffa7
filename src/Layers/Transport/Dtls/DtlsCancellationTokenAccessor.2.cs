using System.Threading;

namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Dtls
{
    /// <summary>
    /// Per-execution-context tokens, so a send and the receive loop each see their own token
    /// without passing it through the DTLS library.
    /// </summary>
    internal static class DtlsCancellationTokenAccessor
    {
        private static readonly AsyncLocal<CancellationToken> _sendCancellationToken = new AsyncLocal<CancellationToken>();
        private static readonly AsyncLocal<CancellationToken> _receiveCancellationToken = new AsyncLocal<CancellationToken>();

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
}
