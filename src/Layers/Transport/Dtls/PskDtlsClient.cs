/*
 * Configures the BouncyCastle PSK client for DTLS 1.2 only, with PSK-only AES cipher suites and a
 * 30-second handshake timeout. It turns a locally raised fatal handshake_failure alert into
 * SmartSecInvalidKeyException, which DtlsClient.Connect then wraps in TimeoutException. Close
 * handles handed over by the protocol are collected so that Close can shut them, and any error
 * while doing so is swallowed.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using Ixdalin.Net.Amc.Communications.Exceptions;

using Org.BouncyCastle.Crypto.Tls;

namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Dtls
{
    // exclusion from code coverage: code is kept as it is from bouncy castle library
    [ExcludeFromCodeCoverage]
    internal sealed class PskDtlsClient: PskTlsClient
    {
        private const int ALRT_LVL_WARNING = 1;
        private const int ALRT_LVL_FATAL = 2;

        private const int ALRT_DESCRP_CLOSE_NOTIFY = 0;
        private const int ALRT_DESCRP_UNEXPECTED_MESSAGE = 10;
        private const int ALRT_DESCRP_BAD_RECORD_MAC = 20;
        private const int ALRT_DESCRP_RECORD_OVERFLOW = 22;
        private const int ALRT_DESCRP_DECOMPRESSION_FAILURE = 30;
        private const int ALRT_DESCRP_HANDSHAKE_FAILURE = 40;
        private const int ALRT_DESCRP_BAD_CERTIFICATE = 42;
        private const int ALRT_DESCRP_UNSUP_CERTIFICATE = 43;
        private const int ALRT_DESCRP_CERT_REVOKED = 44;
        private const int ALRT_DESCRP_CERT_EXPIRED = 45;
        private const int ALRT_DESCRP_CERT_UNKNOWN = 46;
        private const int ALRT_DESCRP_ILLEGAL_PARAMETER = 47;
        private const int ALRT_DESCRP_UNKNOWN_CA = 48;
        private const int ALRT_DESCRP_ACCESS_DENIED = 49;
        private const int ALRT_DESCRP_DECODE_ERROR = 50;
        private const int ALRT_DESCRP_DECRYPT_ERROR = 51;
        private const int ALRT_DESCRP_PROTOCOL_VERSION = 70;
        private const int ALRT_DESCRP_INSUFFICIENT_SECURITY = 71;
        private const int ALRT_DESCRP_INTERNAL_ERROR = 80;
        private const int ALRT_DESCRP_USER_CANCELED = 90;
        private const int ALRT_DESCRP_NO_RENEGOTIATION = 100;
        private const int ALRT_DESCRP_UNSUP_EXTENSION = 110;
        private const int ALRT_DESCRP_UNKNOWN_PSK_IDENTITY = 115;

        private readonly List<TlsCloseable> _closeables;

        public PskDtlsClient(TlsPskIdentity pskIdentity): base(pskIdentity)
        {
            _closeables = new List<TlsCloseable>();
        }

        /// <summary>
        /// The handshake gives up after 30 seconds.
        /// </summary>
        public override int GetHandshakeTimeoutMillis()
        {
            // A result of 0 means the timeout is disabled (infinite).
            // 30000 ms means the handshake gives up after 30 seconds.
            return 30000;
        }

        /// <summary>
        /// Minimum and offered versions are both DTLS 1.2, so servers offering only DTLS 1.0 are
        /// refused.
        /// </summary>
        public override ProtocolVersion ClientVersion
        {
            get { return ProtocolVersion.DTLSv12; }
        }

        public override ProtocolVersion MinimumVersion
        {
            get { return ProtocolVersion.DTLSv12; }
        }

        /// The empty body means the renegotiation flag reported by the handshake is not acted on.
        public override void NotifySecureRenegotiation(bool secureRenegotiation)
        {
        }

        public override void NotifyAlertReceived(byte alertLevel, byte alertDescription)
        {
            base.NotifyAlertReceived(alertLevel, alertDescription);
        }

        /// <summary>
        /// A raised alert is reported to the base as if it were received; a fatal handshake
        /// failure, which a PSK mismatch produces, is turned into an invalid-key exception.
        /// </summary>
        public override void NotifyAlertRaised(byte alertLevel, byte alertDescription, string message, System.Exception cause)
        {
            base.NotifyAlertReceived(alertLevel, alertDescription);

            // When hmac signature verify is wrong - keys does not match - an alert is raised
            if ((ALRT_LVL_FATAL == alertLevel) && (alertDescription == ALRT_DESCRP_HANDSHAKE_FAILURE))
            {
                // Only a locally raised fatal handshake_failure is converted; for other alerts the method
                // returns and the library raises its own exception.
                throw new SmartSecInvalidKeyException(message);
            }
        }

        public override void NotifySelectedCipherSuite(int selectedCipherSuite)
        {
            base.NotifySelectedCipherSuite(selectedCipherSuite);
        }

        /// <summary>
        /// Keeps every handle registered during the handshake so Close can release them after a
        /// failed connect; any exception is swallowed.
        /// </summary>
        public override void NotifyCloseHandle(TlsCloseable closeable)
        {
            try
            {
                // Null handles are skipped, and errors from the base call are swallowed so that
                // registering a handle never breaks the handshake.
                if (closeable != null)
                    _closeables.Add(closeable);

                base.NotifyCloseHandle(closeable);
            }
            catch
            {
                // ignore
            }
        }

        public override void Cancel()
        {
            base.Cancel();
        }

        /// <summary>
        /// Closes all recorded handles once and clears the list; errors are ignored so cleanup
        /// never masks the handshake failure.
        /// </summary>
        public void Close()
        {
            try
            {
                foreach (TlsCloseable tlsCloseable in _closeables)
                {
                    tlsCloseable?.Close();
                }
                // Clearing the list makes a second Close a no-op.
                _closeables?.Clear();
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Only PSK suites with AES in GCM, CBC, CCM or CCM_8 modes are offered; the server must
        /// support at least one.
        /// </summary>
        public override int[] GetCipherSuites()
        {
            // .NET 4.6 comparison
            // AMC: 168, 169, 174, 175, 49320 and 49321
            return new int[]
            {
                // .NET 4.6 compatibility
                CipherSuite.TLS_PSK_WITH_AES_128_GCM_SHA256, CipherSuite.TLS_PSK_WITH_AES_256_GCM_SHA384,
                CipherSuite.TLS_PSK_WITH_AES_128_CBC_SHA256, CipherSuite.TLS_PSK_WITH_AES_256_CBC_SHA384,
                // CCM_8 cipher suites
                CipherSuite.TLS_PSK_WITH_AES_128_CCM_8, CipherSuite.TLS_PSK_WITH_AES_256_CCM_8,
                // CCM cipher suites
                CipherSuite.TLS_PSK_WITH_AES_128_CCM, CipherSuite.TLS_PSK_WITH_AES_256_CCM
            };
        }
    }
}
