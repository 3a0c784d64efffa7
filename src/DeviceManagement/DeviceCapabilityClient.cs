/*
 * Answers two device capability queries over a UDP transport layer supplied at construction,
 * passing each one to a TransportLayerExtensions helper. Each call links the caller's token with a
 * fresh DefaultTimeIntervals.Timeout deadline, so a query ends when the caller cancels or when the
 * timeout expires, whichever comes first. The linked source is disposed once the awaited helper
 * finishes.
 */
namespace Ixdalin.Net.Amc.Communications.DeviceManagement
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Ixdalin.Net.Amc.Communications.Layers.Transport;
    using Ixdalin.Net.Amc.Communications.Extensions;

    /// <inheritdoc />
    internal sealed class DeviceCapabilityClient : IDeviceCapabilityClient
    {
        /// <summary>
        /// Transport layer used for UDP communications
        /// </summary>
        private readonly ITransportLayer _udpTransportLayer;

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceCapabilityClient"/> class.
        /// </summary>
        /// <param name="udpTransportLayer">Transport layer with the target device configuration</param>
        /// <exception cref="ArgumentNullException"><paramref name="udpTransportLayer"/> is null</exception>
        public DeviceCapabilityClient(ITransportLayer udpTransportLayer)
        {
            // Failing here on null means neither query can reach the extension helpers without a
            // transport.
            this._udpTransportLayer = udpTransportLayer ?? throw new ArgumentNullException(nameof(udpTransportLayer));
        }

        /// <inheritdoc />
        public async Task<bool> IsSmartSecSupportedAsync(CancellationToken cancellationToken = default)
        {
            using (var linkedCancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // The timer starts on each call, so the deadline counts from the query itself
                // rather than from when the client was created.
                linkedCancellationSource.CancelAfter(DefaultTimeIntervals.Timeout);
                return await TransportLayerExtensions.IsSmartSecSupportedAsync(this._udpTransportLayer, linkedCancellationSource.Token);
            }
        }

        /// <inheritdoc />
        public async Task<bool> IsHscSessionActiveAsync(CancellationToken cancellationToken = default)
        {
            using (var linkedCancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                linkedCancellationSource.CancelAfter(DefaultTimeIntervals.Timeout);
                // The helper returns a tuple; only its first item is passed back to the caller and
                // the rest is dropped.
                return (await TransportLayerExtensions.IsHscSessionActiveAsync(this._udpTransportLayer, linkedCancellationSource.Token).ConfigureAwait(false)).Item1;
            }
        }
    }
}
