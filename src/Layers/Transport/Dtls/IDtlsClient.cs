namespace Ixdalin.Net.Amc.Communications.Layers.Transport.Dtls
{
using Org.BouncyCastle.Crypto.Tls;

/// <summary>
/// Defines methods for client that uses DTLS protocol.
/// </summary>
internal interface IDtlsClient : TlsCloseable
    {
        /// <summary>
        /// Connects to the endpoint.
        /// </summary>
        void Connect();

        /// <summary>
        /// Sends packet.
        /// </summary>
        /// <param name="datagram">The datagram to send.</param>
        /// <param name="offset">Offset of datagram to read from..</param>
        /// <param name="length">Length to read.</param>
        void Send(byte[] datagram, int offset, int length);

        /// <summary>
        /// Receives packet.
        /// </summary>
        /// <param name="datagram">The buffer to receive into.</param>
        /// <param name="offset">Offset to write to.</param>
        /// <param name="length">Length to read.</param>
        /// <param name="waitMillis">Number of milliseconds to wait to receive packet.</param>
        /// <returns>size of the received data.</returns>
        int Receive(byte[] datagram, int offset, int length, int waitMillis);
    }
}
