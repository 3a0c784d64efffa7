/*
 * Opens transparent access client sessions directly over a UDP transport layer taken from the
 * default UDP session manager. CreateClientSessionAsync validates the endpoint and gets or creates
 * the UDP session under a timeout. It wraps that session in a TransparentClassicAccessClient and
 * returns a ClientSession whose dispose action disposes the transport layer. On any failure, the
 * transport layer is disposed if it was already obtained, and the exception is rethrown.
 */
namespace Ixdalin.Net.Amc.Communications.AccessManagement
{
using System;
using System.Threading;
using System.Threading.Tasks;

using Ixdalin.Net.Amc.Communications.Extensions;
using Ixdalin.Net.Amc.Communications.Layers.Transport.Udp;
using Ixdalin.Net.Amc.Communications.Logger;
using Ixdalin.Net.Amc.Communications.SessionManagement;

/// <summary>
/// This class provides the TransparentClassicAccessClient.
/// </summary>
public sealed class TransparentClassicAccessClientFactory : ITransparentClassicAccessClientFactory
    {
        private readonly IAmcLogger _amcLogger;
        private readonly ISessionManager<IUdpTransportLayer> _udpSessionManager;

        /// <summary>
        /// Constructor.
        /// </summary>
        public TransparentClassicAccessClientFactory()
            : this(new NullAmcLogger())
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="amcLogger">The current <see cref="IAmcLogger"/> instance.</param>
        /// <exception cref="ArgumentNullException"><paramref name="amcLogger"/> is <see langword="null"/>.</exception>
        public TransparentClassicAccessClientFactory(IAmcLogger amcLogger)
        {
            this._amcLogger = amcLogger ?? throw new ArgumentNullException(nameof(amcLogger));

            // Taken from the default instance rather than created here, so the sessions it hands
            // out can be shared with other users of that manager.
            this._udpSessionManager = UdpSessionManager.GetDefaultInstance();
        }

        /// <inheritdoc/>
        public async Task<IClientSession<ITransparentAccessClient>> CreateClientSessionAsync(
            System.Net.EndPoint endPoint, CancellationToken cancellationToken = default)
        {
            // Check endpoint
            endPoint.ThrowIfInvalid();

            IUdpTransportLayer? udpTransportLayer = null;

            using (var linkedCancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // The linked source cancels when the caller's token fires or
                // DefaultTimeIntervals.Timeout elapses, whichever comes first, so the await below
                // cannot outlast that limit.
                linkedCancellationSource.CancelAfter(DefaultTimeIntervals.Timeout);

                try
                {
                    this._amcLogger.LogDebug(endPoint, Direction.None, "Creating classic access client session...");

                    udpTransportLayer = await this._udpSessionManager.GetOrCreateSessionAsync(endPoint, linkedCancellationSource.Token)
                        .ConfigureAwait(false);

                    var clientSession = new ClientSession<ITransparentAccessClient>(
                        new TransparentClassicAccessClient(udpTransportLayer),
                        () =>
                            {
                                // The session's dispose action releases only the transport layer
                                // obtained above.
                                udpTransportLayer?.Dispose();
                                this._amcLogger.LogDebug(endPoint, Direction.None, "Classic access client session is disposed.");
                            });

                    this._amcLogger.LogDebug(endPoint, Direction.None, "Classic access client session is created.");

                    return clientSession;
                }
                catch (Exception e)
                {
                    this._amcLogger.LogError(endPoint, Direction.None, e, e.Message);

                    // Still null if GetOrCreateSessionAsync itself failed, hence the
                    // null-conditional dispose.
                    udpTransportLayer?.Dispose();
                    this._amcLogger.LogDebug(endPoint, Direction.None, "Classic access client session is disposed.");

                    // A plain throw passes the original exception and its stack trace on to the
                    // caller.
                    throw;
                }
            }
        }
    }
}
